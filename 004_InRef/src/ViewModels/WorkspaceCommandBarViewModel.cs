/*
 * Defines two bindable command-bar models: a single action and a group that holds an ordered,
 * observable list of actions. Every string setter trims its input and stores null as an empty
 * string, so bindings never see null.
 */
using System;
using System.Collections.ObjectModel;
using InRef.Foundation;

namespace InRef.ViewModels
{
    /// <summary>
    /// Starts enabled and not promoted.
    /// </summary>
    public sealed class WorkspaceCommandActionViewModel : ObservableObject
    {
        private string _id = string.Empty;
        private string _label = string.Empty;
        private string _toolTip = string.Empty;
        private bool _isEnabled = true;
        private bool _isPromoted;

        public string Id
        {
            get => _id;
            // Null becomes empty and " save " becomes "save".
            set => SetField(ref _id, value?.Trim() ?? string.Empty);
        }

        public string Label
        {
            get => _label;
            set => SetField(ref _label, value?.Trim() ?? string.Empty);
        }

        public string ToolTip
        {
            get => _toolTip;
            set => SetField(ref _toolTip, value?.Trim() ?? string.Empty);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetField(ref _isEnabled, value);
        }

        public bool IsPromoted
        {
            get => _isPromoted;
            set => SetField(ref _isPromoted, value);
        }
    }

    public sealed class WorkspaceCommandGroupViewModel : ObservableObject
    {
        private string _id = string.Empty;
        private string _title = string.Empty;
        private string _description = string.Empty;
        /// <summary>
        /// False until it is set explicitly; the model keeps no link between the active flag and
        /// its actions.
        /// </summary>
        private bool _isActive;

        public string Id
        {
            get => _id;
            set => SetField(ref _id, value?.Trim() ?? string.Empty);
        }

        public string Title
        {
            get => _title;
            set => SetField(ref _title, value?.Trim() ?? string.Empty);
        }

        public string Description
        {
            get => _description;
            set => SetField(ref _description, value?.Trim() ?? string.Empty);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetField(ref _isActive, value);
        }

        /// <summary>
        /// Created once per group and exposed get-only, so callers add or remove actions instead of
        /// replacing the list.
        /// </summary>
        public ObservableCollection<WorkspaceCommandActionViewModel> Actions { get; } = [];
    }
}
