using System;

namespace InRef.ViewModels
{
    /// <summary>
    /// One mounted table-editor session. The content is intentionally untyped at
    /// this boundary so MainViewModel does not reference the WPF table editor.
    /// </summary>
    public sealed class TableEditorActionBarSession
    {
        internal TableEditorActionBarSession(BoardViewModel board,
                                            ImageItemViewModel item,
                                            object content)
        {
            Board = board ?? throw new ArgumentNullException(nameof(board));
            Item = item ?? throw new ArgumentNullException(nameof(item));
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public BoardViewModel Board { get; }
        public ImageItemViewModel Item { get; }
        public object Content { get; }
    }
}
