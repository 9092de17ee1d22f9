using System;
using InRef.Services;

namespace InRef.Windows
{
    /// <summary>
    /// Carries the icon the user picked in an IconPickerView.
    /// </summary>
    public sealed class IconChosenEventArgs : EventArgs
    {
        public IconChosenEventArgs(EmojiCatalog.IconEntry icon)
        {
            Icon = icon;
        }

        public EmojiCatalog.IconEntry Icon { get; }
    }
}
