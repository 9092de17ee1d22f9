/*
 * Builds a wrapping set of labelled numeric scrub boxes and check boxes, one per brush setting, in
 * the order the constructor adds them. Each control starts from the setting's current value. Every
 * later edit writes the new value back through its update delegate and then calls changed, so the
 * caller sees the settings already updated.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using InRef.Models;

namespace InRef.Controls;

internal sealed class BrushSettingsEditor : WrapPanel
{
    public BrushSettingsEditor(BrushSettingsPreferences settings, System.Action changed)
    {
        AddNumber("Size", nameof(settings.WidthPx), 0.5, 2048, settings.WidthPx, value => settings.WidthPx = value);
        AddNumber("Opacity", nameof(settings.Opacity), 0.01, 1, settings.Opacity, value => settings.Opacity = value);
        AddNumber("Hardness", nameof(settings.Hardness), 0, 1, settings.Hardness, value => settings.Hardness = value);
        AddNumber("Flow", nameof(settings.Flow), 0.01, 1, settings.Flow, value => settings.Flow = value);
        AddNumber("Smoothing", nameof(settings.Smoothing), 0, 1, settings.Smoothing, value => settings.Smoothing = value);
        AddNumber("Spacing", nameof(settings.Spacing), 0.04, 2, settings.Spacing, value => settings.Spacing = value);
        AddNumber("Rotation", nameof(settings.AngleDegrees), -360, 360, settings.AngleDegrees, value => settings.AngleDegrees = value);
        AddNumber("Scatter", nameof(settings.Scatter), 0, 2, settings.Scatter, value => settings.Scatter = value);
        AddNumber("Rotation jitter", nameof(settings.AngleJitterDegrees), 0, 180, settings.AngleJitterDegrees, value => settings.AngleJitterDegrees = value);
        AddNumber("Size jitter", nameof(settings.SizeJitter), 0, 1, settings.SizeJitter, value => settings.SizeJitter = value);
        AddCheckBox("Follow stroke", nameof(settings.FollowStroke), settings.FollowStroke, value => settings.FollowStroke = value);
        AddCheckBox("Pressure size", nameof(settings.PressureSize), settings.PressureSize, value => settings.PressureSize = value);
        AddCheckBox("Pressure opacity", nameof(settings.PressureOpacity), settings.PressureOpacity, value => settings.PressureOpacity = value);

        // Precision follows the maximum. Above 2, the box shows one decimal and steps by 1, as for
        // Size, Rotation and Rotation jitter. Otherwise it shows two decimals and steps by 0.01,
        // which includes Spacing and Scatter with their maximum of 2.
        void AddNumber(string label, string id, double minimum, double maximum, double value, System.Action<double> update)
        {
            StackPanel group = new()
            {
                Width = 150,
                Margin = new Thickness(0, 4, 12, 4),
            };
            DockPanel row = new();
            EditorScrubBox number = new()
            {
                Value = value,
                Minimum = minimum,
                Maximum = maximum,
                DecimalPlaces = maximum > 2 ? 1 : 2,
                Step = maximum > 2 ? 1 : 0.01,
                DragSensitivity = maximum > 2 ? 1 : 0.01,
                Width = 54,
                Height = 25,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Automation ids are built from the property name, such as AssetLibrary.Brush.WidthPx
            // for Size, so renaming a setting property changes its id.
            AutomationProperties.SetAutomationId(number, $"AssetLibrary.Brush.{id}");
            AutomationProperties.SetName(number, label);
            number.SetResourceReference(FrameworkElement.StyleProperty, "Style.ActionBar.ScrubBox");
            // The number is docked right and added before the label, because a DockPanel gives its
            // last child the remaining space. The label therefore takes the width left of the box.
            DockPanel.SetDock(number, Dock.Right);
            row.Children.Add(number);
            TextBlock text = AssetLibraryDetailContent.Message(label);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.FontSize = 11;
            row.Children.Add(text);
            group.Children.Add(row);
            // The handler is subscribed after the initial Value is assigned, so the constructor's
            // own value never reaches update or changed. Update runs first, so changed sees the
            // new setting.
            number.ValueChanged += (_, _) =>
            {
                update(number.Value);
                changed();
            };
            Children.Add(group);
        }
        void AddCheckBox(string label, string id, bool value, System.Action<bool> update)
        {
            CheckBox check = new()
            {
                Content = label,
                IsChecked = value,
                Margin = new Thickness(0, 6, 14, 6),
                FontSize = 11,
            };
            AutomationProperties.SetAutomationId(check, $"AssetLibrary.Brush.{id}");
            // The handlers attach after IsChecked is set, so building the editor raises no change.
            // Each toggle writes the setting before calling changed.
            check.Checked += (_, _) => { update(true); changed(); };
            check.Unchecked += (_, _) => { update(false); changed(); };
            Children.Add(check);
        }
    }
}
