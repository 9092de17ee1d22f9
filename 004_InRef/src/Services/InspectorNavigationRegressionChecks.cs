/*
 * Checks that the inspector panel builds only the details section matching the selected item's
 * kind. An InspectorPanelView is hosted in an off-screen, non-activated window and bound to a
 * minimal context wrapping one ImageItemViewModel. The check then changes Kind repeatedly and
 * asserts that exactly one DeferredSelectionOptionsSection holds content of the expected view
 * type, still bound to the item. Turning on the transform pane must attach a second, transform
 * section. The first failed assertion throws InvalidOperationException, and the window is torn
 * down in every case.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using InRef.Code.Systems.Inspector.Presentation;
using InRef.Controls;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

internal static class InspectorNavigationRegressionChecks
{
    internal static void Run()
    {
        // The check treats this freshly constructed item as an image selection; the first
        // expectation is MediaItemDetailsView.
        ImageItemViewModel item = new(string.Empty, default(FileStamp), 128, 96, false, false, false, null);
        InspectorContext context = new(item);
        InspectorPanelView panel = new() { DataContext = context };
        // Placing the window at -32000 keeps it off-screen. It still has to be shown so that
        // templates and the visual tree are realized for Descendants to find.
        Window host = new()
        {
            DataContext = context,
            Content = panel,
            Width = 700,
            Height = 600,
            Left = -32000,
            Top = -32000,
            ShowActivated = false,
            ShowInTaskbar = false,
        };
        try
        {
            host.Show();
            host.UpdateLayout();
            DeferredSelectionOptionsSection[] sections = Descendants<DeferredSelectionOptionsSection>(panel).ToArray();
            // Five deferred sections must exist, but only one may have built its content for a
            // cold selection.
            Require(sections.Length == 5, "Inspector section structure was not realized.");
            Require(sections.Count(section => section.RealizedContent is not null) == 1, "Cold image selection constructed unrelated inspector sections.");
            Require(!Descendants<FontFamilyPickerView>(panel).Any(), "Image selection constructed a font picker.");

            // UpdateLayout lets the sections react to the Kind change before counting. Exactly one
            // section may have content, it must be of type T, and its DataContext must be the same
            // item instance.
            void AttachOnly<T>() where T : FrameworkElement
            {
                host.UpdateLayout();
                DeferredSelectionOptionsSection[] cold = [.. sections.Where(section => section.Content is not null)];
                Require(cold.Length == 1 && cold[0].Content is T, $"Inspector for {item.Kind} did not attach only {typeof(T).Name}.");
                Require(ReferenceEquals(((FrameworkElement)cold[0].Content!).DataContext, item), "Deferred inspector content lost its selected item binding.");
            }

            AttachOnly<MediaItemDetailsView>();
            foreach (ImageItemViewModel.BoardObjectKind kind in new[]
            {
                ImageItemViewModel.BoardObjectKind.Video,
                ImageItemViewModel.BoardObjectKind.Audio,
                ImageItemViewModel.BoardObjectKind.Model,
            })
            {
                item.Kind = kind;
                AttachOnly<MediaItemDetailsView>();
            }
            item.Kind = ImageItemViewModel.BoardObjectKind.Text;
            AttachOnly<TextItemDetailsView>();
            item.Kind = ImageItemViewModel.BoardObjectKind.Note;
            AttachOnly<FolderAndNoteDetailsView>();
            item.Kind = ImageItemViewModel.BoardObjectKind.Folder;
            AttachOnly<FolderAndNoteDetailsView>();
            foreach (ImageItemViewModel.BoardObjectKind kind in new[]
            {
                ImageItemViewModel.BoardObjectKind.Table,
                ImageItemViewModel.BoardObjectKind.Group,
                ImageItemViewModel.BoardObjectKind.FlowBox,
                ImageItemViewModel.BoardObjectKind.Shape,
            })
            {
                item.Kind = kind;
                AttachOnly<TransformAndGroupDetailsView>();
            }
            item.Kind = ImageItemViewModel.BoardObjectKind.Icon;
            AttachOnly<IconItemDetailsView>();
            item.Kind = ImageItemViewModel.BoardObjectKind.Image;
            AttachOnly<MediaItemDetailsView>();
            // After passing through text and other kinds, no font picker may remain attached.
            Require(!Descendants<FontFamilyPickerView>(panel).Any(), "Returning to an image kept the text/font section attached.");

            // With the transform pane on, the transform editor is attached alongside the kind's
            // own section, so two sections have content. Turning it off must drop back to media
            // only.
            context.ShowTransformPaneInDetails = true;
            host.UpdateLayout();
            Require(sections.Count(section => section.Content is not null) == 2 && sections.Any(section => section.Content is TransformAndGroupDetailsView),
                "Enabling transform details did not attach the transform editor.");
            context.ShowTransformPaneInDetails = false;
            AttachOnly<MediaItemDetailsView>();
        }
        finally
        {
            // Closes the window, then clears content and the panel's DataContext so the item's
            // bindings are released.
            host.Close();
            host.Content = null;
            panel.DataContext = null;
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree. It is lazy, so each call reflects the tree
    /// as it is at that moment.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                yield return match;
            }
            foreach (T nested in Descendants<T>(child))
            {
                yield return nested;
            }
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Exposes the item as DetailsContext. The ShowTransformPaneInDetails setter raises
    /// PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    private sealed class InspectorContext(ImageItemViewModel item) : INotifyPropertyChanged
    {
        private bool _showTransform;
        public ImageItemViewModel DetailsContext { get; } = item;
        public bool ShowTransformPaneInDetails
        {
            get => _showTransform;
            set
            {
                _showTransform = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTransformPaneInDetails)));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
