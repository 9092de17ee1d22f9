/*
 * Shows the welcome layer over the workspace and hides it (IsDismissed) once the current board
 * gains items, links or feedback notes, a board is first opened, or a mouse press lands on this
 * view or on a BoardCanvas. Dismissals are remembered per board, so switching tabs re-evaluates
 * IsDismissed through RefreshDismissal. A dismissal passes through IsDismissing and an optional
 * 220 ms fade, and a generation counter turns late fade completions into no-ops. A window-level
 * preview mouse handler is attached on Loaded and detached on Unloaded. In the empty state it
 * creates the first board from a left click and can forward that click to the active canvas tool.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Shell.Presentation
{
    /// <summary>
    /// Presents a full-workspace welcome until the first board is in use. Only the empty state
    /// creates a board on click; the real drop targets remain available underneath.
    /// </summary>
    public partial class EmptyWorkspaceWelcomeView : UserControl
    {
        /// <summary>
        /// Registered as dependency properties so XAML can bind to them; the CLR setters of
        /// IsDropActive, IsDismissed and IsDismissing are private, and all four default to false or
        /// null.
        /// </summary>
        public static readonly DependencyProperty IsDropActiveProperty =
            DependencyProperty.Register(nameof(IsDropActive), typeof(bool), typeof(EmptyWorkspaceWelcomeView),
                new PropertyMetadata(false));
        public static readonly DependencyProperty IsDismissedProperty =
            DependencyProperty.Register(nameof(IsDismissed), typeof(bool), typeof(EmptyWorkspaceWelcomeView),
                new PropertyMetadata(false));
        public static readonly DependencyProperty IsDismissingProperty =
            DependencyProperty.Register(nameof(IsDismissing), typeof(bool), typeof(EmptyWorkspaceWelcomeView),
                new PropertyMetadata(false));
        public static readonly DependencyProperty TargetBoardCanvasProperty =
            DependencyProperty.Register(nameof(TargetBoardCanvas), typeof(BoardCanvas), typeof(EmptyWorkspaceWelcomeView),
                new PropertyMetadata(null));

        /// <summary>
        /// A key being present means that board's welcome was dismissed; the value is only a
        /// placeholder, and weak keys let a closed board be collected without being removed here.
        /// </summary>
        private readonly ConditionalWeakTable<BoardViewModel, object> _dismissedBoards = new();
        /// <summary>
        /// Kept in a field so RemoveHandler receives the same delegate instance that AddHandler
        /// registered.
        /// </summary>
        private readonly MouseButtonEventHandler _windowPreviewMouseDownHandler;
        private Window _inputWindow;
        private MainViewModel _viewModel;
        private BoardViewModel _observedBoard;
        /// <summary>
        /// The previous HasOpenBoards value, used to detect the false-to-true and true-to-false
        /// transitions.
        /// </summary>
        private bool _lastHasOpenBoards;
        /// <summary>
        /// Set on the false-to-true HasOpenBoards transition and consumed by
        /// TryDismissPendingFirstBoard once a valid active tab exists.
        /// </summary>
        private bool _pendingFirstBoardDismissal;
        /// <summary>
        /// Incremented by every new dismissal and every reset; a fade completion only takes effect
        /// when the generation it captured still matches.
        /// </summary>
        private int _dismissalGeneration;

        public EmptyWorkspaceWelcomeView()
        {
            _windowPreviewMouseDownHandler = OnWindowPreviewMouseDown;
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>True while supported content is previewing over the welcome view.</summary>
        public bool IsDropActive
        {
            get => (bool)GetValue(IsDropActiveProperty);
            private set => SetValue(IsDropActiveProperty, value);
        }

        /// <summary>True after the current board's first use has removed this welcome layer.</summary>
        public bool IsDismissed
        {
            get => (bool)GetValue(IsDismissedProperty);
            private set => SetValue(IsDismissedProperty, value);
        }

        /// <summary>True while the current welcome state is completing its removal animation.</summary>
        public bool IsDismissing
        {
            get => (bool)GetValue(IsDismissingProperty);
            private set => SetValue(IsDismissingProperty, value);
        }

        /// <summary>The interactive board canvas beneath this view; set by the workspace shell.</summary>
        public BoardCanvas TargetBoardCanvas
        {
            get => (BoardCanvas)GetValue(TargetBoardCanvasProperty);
            set => SetValue(TargetBoardCanvasProperty, value);
        }

        public void Dismiss()
        {
            Dismiss(animate: true);
        }

        /// <summary>
        /// Records the dismissal for the current board even when the layer is already hidden or
        /// fading, so a later RefreshDismissal for this board keeps it hidden.
        /// </summary>
        private void Dismiss(bool animate)
        {
            IsDropActive = false;
            // Remember the dismissal for the current board.
            if (_viewModel is not null)
            {
                // GetValue adds the key only if it is absent, so repeated dismissals do not create
                // duplicates.
                _dismissedBoards.GetValue(_viewModel.Board, _ => new object());
            }

            if (IsDismissed)
            {
                return;
            }

            // A fade is already running: a non-animated request finishes it immediately under the
            // current generation, while an animated one leaves the running fade to finish.
            if (IsDismissing)
            {
                if (!animate)
                {
                    CompleteDismissal(_dismissalGeneration);
                }
                return;
            }

            int generation = ++_dismissalGeneration;
            IsDismissing = true;
            // The fade is skipped when the caller asks for no animation, when the control is not
            // loaded, or when the user preference asks for reduced motion.
            if (!animate || !IsLoaded || UserPreferencesService.Current.ReduceMotion)
            {
                CompleteDismissal(generation);
                return;
            }

            // Starts from the current opacity to avoid a jump; HoldEnd keeps it at 0 until
            // CompleteDismissal removes the animation.
            DoubleAnimation fadeOut = new()
            {
                From = BoardWelcomeContent.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                FillBehavior = FillBehavior.HoldEnd,
            };
            // The closure captures this call's generation. Example: Dismiss takes generation 1, a
            // tab switch runs RefreshDismissal and raises it to 2, and the fade then completes
            // with 1, which is ignored.
            fadeOut.Completed += (_, _) => CompleteDismissal(generation);
            BoardWelcomeContent.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Clears the dismissal memory for the current board and cancels any pending removal
        /// animation, so a stale animation cannot complete a newer state.
        /// </summary>
        public void ResetDismissal()
        {
            // Cancels the fade through a generation bump and restores full opacity before
            // forgetting the board.
            ResetDismissalAnimation();
            if (_viewModel is not null)
            {
                _dismissedBoards.Remove(_viewModel.Board);
            }
            IsDismissed = false;
        }

        private void CompleteDismissal(int generation)
        {
            // A completion from an older generation must not hide a state that has since been
            // reset.
            if (generation != _dismissalGeneration)
            {
                return;
            }

            IsDismissed = true;
            IsDismissing = false;
            // The animation is cleared and opacity restored to 1 because the hidden state is
            // carried by IsDismissed, not by opacity; a later reset then shows fully opaque
            // content.
            BoardWelcomeContent.BeginAnimation(UIElement.OpacityProperty, null);
            BoardWelcomeContent.Opacity = 1;
        }

        private void ResetDismissalAnimation()
        {
            // The bump invalidates the captured generation of any fade still in flight.
            _dismissalGeneration++;
            IsDismissing = false;
            BoardWelcomeContent.BeginAnimation(UIElement.OpacityProperty, null);
            BoardWelcomeContent.Opacity = 1;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Window and view model are attached only while loaded, so no window or view-model
            // subscription outlives the control's time in the tree.
            AttachInputWindow(Window.GetWindow(this));
            AttachViewModel(DataContext as MainViewModel);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            AttachInputWindow(null);
            AttachViewModel(null);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // While loaded the new view model is attached at once; otherwise OnLoaded picks up
            // DataContext later.
            if (IsLoaded)
            {
                AttachViewModel(e.NewValue as MainViewModel);
            }
            else
            {
                // A detached welcome host has no current MainViewModel to replay through
                // OnLoaded. Start the next load unsuppressed.
                _dismissedBoards.Clear();
                IsDismissed = false;
            }
        }

        /// <summary>
        /// Moves the preview handler from the previous window to the new one; passing null only
        /// detaches it.
        /// </summary>
        private void AttachInputWindow(Window window)
        {
            if (ReferenceEquals(_inputWindow, window)) return;
            _inputWindow?.RemoveHandler(Mouse.PreviewMouseDownEvent, _windowPreviewMouseDownHandler);
            _inputWindow = window;
            // handledEventsToo lets a tool gesture that the canvas has already handled still
            // dismiss the welcome.
            _inputWindow?.AddHandler(Mouse.PreviewMouseDownEvent, _windowPreviewMouseDownHandler, handledEventsToo: true);
        }

        private void AttachViewModel(MainViewModel viewModel)
        {
            // Reattaching the same view model is a no-op, so its dismissal memory survives.
            if (ReferenceEquals(_viewModel, viewModel)) return;

            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            AttachBoard(null);
            // Memory is cleared before switching, so boards dismissed under the previous view
            // model do not suppress the welcome under the new one.
            _dismissedBoards.Clear();
            _viewModel = viewModel;
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
                // Seeds the transition detector, so boards that are already open at attach time do
                // not count as a newly opened board.
                _lastHasOpenBoards = _viewModel.HasOpenBoards;
                AttachBoard(_viewModel.Board);
            }
            else
            {
                _lastHasOpenBoards = false;
                _pendingFirstBoardDismissal = false;
            }

            RefreshDismissal();
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.HasOpenBoards))
            {
                bool hasOpenBoards = _viewModel?.HasOpenBoards == true;
                // True only on the false-to-true transition.
                bool openedBoard = !_lastHasOpenBoards && hasOpenBoards;
                // When the last board closes, all dismissal memory is dropped.
                if (_lastHasOpenBoards && !hasOpenBoards)
                {
                    _dismissedBoards.Clear();
                }

                // A board can become open before its tab is active. Remember the open
                // transition and consume it only once that tab is active, so the order of the
                // Board and HasOpenBoards notifications does not matter.
                if (!hasOpenBoards)
                {
                    _pendingFirstBoardDismissal = false;
                }
                else if (openedBoard)
                {
                    _pendingFirstBoardDismissal = true;
                }

                _lastHasOpenBoards = hasOpenBoards;
                // The board is reattached before RefreshDismissal so IsDismissed is read for the
                // board now shown.
                AttachBoard(_viewModel?.Board);
                RefreshDismissal();
                TryDismissPendingFirstBoard();
            }
            else if (e.PropertyName == nameof(MainViewModel.Board))
            {
                AttachBoard(_viewModel?.Board);
                RefreshDismissal();
                TryDismissPendingFirstBoard();
            }
        }

        /// <summary>
        /// Dismisses only when a pending open transition exists, boards are open and the active tab
        /// is one of BoardTabs; the flag is cleared before Dismiss so this happens once per
        /// transition.
        /// </summary>
        private void TryDismissPendingFirstBoard()
        {
            if (!_pendingFirstBoardDismissal
                || _viewModel?.HasOpenBoards != true
                || !_viewModel.BoardTabs.Contains(_viewModel.ActiveBoardTab))
            {
                return;
            }

            _pendingFirstBoardDismissal = false;
            Dismiss();
        }

        /// <summary>
        /// Moves the content-change subscriptions on Items, Links and FeedbackNotes from the old
        /// board to the new one; FeedbackNotes is reached through the INotifyCollectionChanged
        /// interface.
        /// </summary>
        private void AttachBoard(BoardViewModel board)
        {
            if (ReferenceEquals(_observedBoard, board)) return;

            if (_observedBoard is not null)
            {
                _observedBoard.Items.CollectionChanged -= OnBoardContentChanged;
                _observedBoard.Links.CollectionChanged -= OnBoardContentChanged;
                ((System.Collections.Specialized.INotifyCollectionChanged)_observedBoard.FeedbackNotes).CollectionChanged -= OnBoardContentChanged;
            }

            _observedBoard = board;
            if (_observedBoard is not null)
            {
                _observedBoard.Items.CollectionChanged += OnBoardContentChanged;
                _observedBoard.Links.CollectionChanged += OnBoardContentChanged;
                ((System.Collections.Specialized.INotifyCollectionChanged)_observedBoard.FeedbackNotes).CollectionChanged += OnBoardContentChanged;
            }
        }

        /// <summary>
        /// Any change, removals included, is checked against the total count. Example: 0 items, 1
        /// link and 0 notes sum to 1 and dismiss; emptying the board never brings the welcome back.
        /// </summary>
        private void OnBoardContentChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any items, links or feedback notes on the board dismiss the welcome.
            if (_observedBoard is not null
                && _observedBoard.Items.Count + _observedBoard.Links.Count + _observedBoard.FeedbackNotes.Count > 0)
            {
                Dismiss();
            }
        }

        /// <summary>
        /// Cancels any fade and reads IsDismissed from the per-board memory for the current board.
        /// </summary>
        private void RefreshDismissal()
        {
            ResetDismissalAnimation();
            IsDismissed = _viewModel is not null && _dismissedBoards.TryGetValue(_viewModel.Board, out _);
        }

        private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignores presses while this view is not visible, and presses that did not originate
            // inside this view or a BoardCanvas.
            if (Visibility != Visibility.Visible
                || e.OriginalSource is not DependencyObject source
                || !IsWelcomeOrBoardSource(source))
            {
                return;
            }

            if (TryCreateBoardFromWelcomeClick(e))
            {
                return;
            }

            // Without open boards nothing is dismissed here; the welcome remains the empty-state
            // action surface.
            if (_viewModel?.HasOpenBoards != true)
            {
                return;
            }

            // A left press with the pen or board brush tool enabled hides immediately so the
            // stroke is not drawn under a fading layer; any other press fades. Example: a right
            // press with the pen enabled still fades.
            Dismiss(animate: e.ChangedButton != MouseButton.Left
                || (!_viewModel.PenToolEnabled && !_viewModel.BoardBrushToolEnabled));
        }

        /// <summary>
        /// Returns true when this press created a board and was dealt with, either forwarded to the
        /// canvas or marked handled.
        /// </summary>
        private bool TryCreateBoardFromWelcomeClick(MouseButtonEventArgs e)
        {
            // Only the initial empty state remains an action surface.
            if (e.ChangedButton != MouseButton.Left
                || _viewModel is null
                || _viewModel.HasOpenBoards
                || !_viewModel.NewBoardTabCommand.CanExecute(null))
            {
                return false;
            }

            // Read before the command runs, so it reflects the tool active at the moment of the
            // click.
            bool forwardToCurrentTransientTool = _viewModel.HasActiveBoardTool;
            using (ColdStrokeTiming.Measure("Welcome.CreateBoard"))
            {
                _viewModel.NewBoardTabCommand.Execute(null);
            }

            // The command may run without opening a board; the caller's HasOpenBoards check then
            // stops further handling.
            if (!_viewModel.HasOpenBoards)
            {
                return false;
            }

            using var dismissScope = ColdStrokeTiming.Measure("Welcome.DismissAndForward");
            // Same animation rule as the general press path: no fade while the pen or board brush
            // tool is enabled.
            Dismiss(animate: !_viewModel.PenToolEnabled
                && !_viewModel.BoardBrushToolEnabled);

            // With an active board tool, the same click continues on the new board's canvas;
            // otherwise the click is consumed here.
            if (forwardToCurrentTransientTool)
            {
                TargetBoardCanvas?.ContinueToolPointerDownFromWelcome(e);
            }
            else
            {
                // Marking the preview event handled stops it from reaching handlers not registered
                // for handled events.
                e.Handled = true;
            }

            return true;
        }

        /// <summary>
        /// Walks from the press source up through visual and content parents until it reaches this
        /// control, any BoardCanvas, or the root.
        /// </summary>
        private bool IsWelcomeOrBoardSource(DependencyObject source)
        {
            for (DependencyObject current = source;
                 current is not null;
                 current = GetInputParent(current))
            {
                // ContentElements have no visual parent; their position in the tree is reached
                // through ContentOperations instead.
                if (ReferenceEquals(current, this) || current is BoardCanvas)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives the next ancestor for the walk; a null result ends the loop in
        /// IsWelcomeOrBoardSource.
        /// </summary>
        private static DependencyObject GetInputParent(DependencyObject current)
        {
            return current is ContentElement contentElement
                ? ContentOperations.GetParent(contentElement)
                : VisualTreeHelper.GetParent(current);
        }

        /// <summary>
        /// None of the drag handlers set Effects or Handled, so drag data still reaches the drop
        /// targets beneath; they only update IsDropActive.
        /// </summary>
        private void OnPreviewDragEnter(object sender, DragEventArgs e)
        {
            IsDropActive = EmptyWorkspaceDropPolicy.HasSupportedDropPreview(e.Data);
        }

        /// <summary>
        /// Recomputed on every drag-over so the flag follows the current data for as long as the
        /// drag lasts.
        /// </summary>
        private void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            IsDropActive = EmptyWorkspaceDropPolicy.HasSupportedDropPreview(e.Data);
        }

        /// <summary>
        /// Leaving or dropping always clears the preview flag.
        /// </summary>
        private void OnPreviewDragLeave(object sender, DragEventArgs e)
        {
            IsDropActive = false;
        }

        private void OnPreviewDrop(object sender, DragEventArgs e)
        {
            IsDropActive = false;
        }
    }
}
