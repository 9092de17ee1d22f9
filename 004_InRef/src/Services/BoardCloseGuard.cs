/*
 * Decides whether a board tab may close or whether updating may go ahead. Pending Brush strokes
 * are flushed first. A dirty board then gets a save, discard or cancel answer, taken from an
 * environment variable when it holds a known value and otherwise from a message box. Saving goes
 * to the board's path, or through Save As for an untitled board. Close All checks tabs one by one
 * and stops at the first refusal. A thread-static depth counter, raised by a disposable scope,
 * lets already-confirmed closes skip the prompt.
 */
using System.IO;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>用户关闭时，必须保存/丢弃/取消；取消不改tab。dirty状态与"用户是否确认"严格分离，禁止绕过确认逻辑删除未保存内容。</summary>
internal static class BoardCloseGuard
{
    /// <summary>
    /// A value of save, discard or cancel, in any letter case, answers the dirty-board prompt
    /// without showing a dialog. Any other value, or none, shows the message box.
    /// </summary>
    internal const string CloseDirtyResponseEnvironmentVariable = "INREF_CLOSE_DIRTY_RESPONSE";
    /// <summary>
    /// Nesting depth of open suppression scopes on this thread. While it is above zero, a close is
    /// approved right after the Brush flush, with no prompt and no save.
    /// </summary>
    [ThreadStatic] static int _promptSuppressionDepth;

    public static bool ConfirmClose(MainViewModel host, BoardTabViewModel tab)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(tab);
        // The flush runs before the dirty check so that the check and any save include staged
        // strokes. A failed flush refuses the close even for a clean board or inside a suppression
        // scope.
        if (!host.FlushPendingBoardBrushCommits(tab.Board))
        {
            host.StatusText = $"'{tab.Title}' was not closed because a Brush stroke could not be staged.";
            return false;
        }
        if (_promptSuppressionDepth > 0 || !tab.Board.IsDirty) return true;
        // 关闭/closeall结束后恢复用户原先选中的tab。
        var selected = host.ActiveBoardTab; bool selectTarget = host.BoardTabs.Contains(tab); if (selectTarget) host.ActiveBoardTab = tab;
        try
        {
        var choice = ResolveChoice(tab.Title);
        if (choice == DirtyBoardCloseChoice.Cancel) { host.StatusText = $"Close cancelled for '{tab.Title}'."; return false; }   //取消：tab绝不能被移除或mutate。
        if (choice == DirtyBoardCloseChoice.Discard) return true;
        // Untitled board必须用"另存为"对话框保存。
        if ((string.IsNullOrWhiteSpace(tab.Board.FilePath) ? SaveUntitledBoard(host, tab) : host.SaveToPath(tab.Board.FilePath, true))) return true;
        host.StatusText = $"'{tab.Title}' was not closed because its changes could not be saved."; return false;
        } finally { if (selected != null && !ReferenceEquals(selected, tab) && host.BoardTabs.Contains(selected)) host.ActiveBoardTab = selected; }
    }

    public static bool ConfirmCloseAll(MainViewModel host, IEnumerable<BoardTabViewModel> tabs)
    {
        // The tabs are snapshotted before the loop, and the loop stops at the first refusal. For
        // example, with three dirty tabs and Cancel on the second, the first is already saved or
        // discarded, the third is never asked about, and the result is false.
        foreach (var tab in tabs.ToArray()) if (!ConfirmClose(host, tab)) return false;
        return true;
    }

    /// <summary>更新安装前提交Brush快照并保存每个dirty且可保存的board；失败/取消绝不安装或绕过prompt。</summary>
    internal static bool SaveAllBeforeUpdate(MainViewModel host, Func<BoardTabViewModel, bool>? saveUntitled = null)
    {
        var selected = host.ActiveBoardTab;
        try
        {
            foreach (var tab in host.BoardTabs.ToArray())
            {
                host.ActiveBoardTab = tab;
                // A failed flush aborts the whole save-all, so the update does not go ahead.
                if (!host.FlushPendingBoardBrushCommits(tab.Board)) return false;
                if (!tab.Board.IsDirty) continue;
                // The saveUntitled callback replaces the Save As dialog when it is given. A null
                // callback makes `?.` yield null, and `??` then falls back to SaveUntitledBoard.
                var saved = string.IsNullOrWhiteSpace(tab.Board.FilePath) ? saveUntitled?.Invoke(tab) ?? SaveUntitledBoard(host, tab) : host.SaveToPath(tab.Board.FilePath, true);
                // IsDirty is checked again after a reported success, so a save that leaves changes
                // behind still blocks the update.
                if (!saved || tab.Board.IsDirty) return false;
            }
            return true;
        }
        finally { if (selected != null && host.BoardTabs.Contains(selected)) host.ActiveBoardTab = selected; }
    }

    /// <summary>Close All已经在全盘快照中确认过释放；reopen回滚不能出现第二套确认/保存对话框。</summary>
    public static IDisposable SuppressConfirmedPrompts()
    {
        // Each call must be paired with disposing the returned scope on the same thread, because
        // the counter is thread-static.
        _promptSuppressionDepth++;
        return new PromptSuppressionScope();
    }

    static bool SaveUntitledBoard(MainViewModel host, BoardTabViewModel tab)
    {
        host.SaveBoardAs(tab.Title);
        // The result is judged by the board's state, not by the dialog. A cancelled Save As leaves
        // the board dirty or without a path, so the method returns false.
        return !tab.Board.IsDirty && !string.IsNullOrWhiteSpace(tab.Board.FilePath) && File.Exists(tab.Board.FilePath);
    }

    static DirtyBoardCloseChoice ResolveChoice(string title)
    {
        var response = Environment.GetEnvironmentVariable(CloseDirtyResponseEnvironmentVariable);
        if (string.Equals(response, "save", StringComparison.OrdinalIgnoreCase)) return DirtyBoardCloseChoice.Save;
        if (string.Equals(response, "discard", StringComparison.OrdinalIgnoreCase)) return DirtyBoardCloseChoice.Discard;
        if (string.Equals(response, "cancel", StringComparison.OrdinalIgnoreCase)) return DirtyBoardCloseChoice.Cancel;
        // Yes maps to Save and No to Discard. Cancel, or closing the box any other way, maps to
        // Cancel.
        return MessageBox.Show($"Save changes to '{title}' before closing?", "Unsaved board", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) switch
        {
            MessageBoxResult.Yes => DirtyBoardCloseChoice.Save,
            MessageBoxResult.No => DirtyBoardCloseChoice.Discard,
            _ => DirtyBoardCloseChoice.Cancel
        };
    }

    enum DirtyBoardCloseChoice { Save, Discard, Cancel }

    sealed class PromptSuppressionScope : IDisposable
    {
        bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The _disposed flag stops a second Dispose from decrementing twice. Math.Max keeps
            // the depth from going below zero.
            _promptSuppressionDepth = Math.Max(0, _promptSuppressionDepth - 1);
        }
    }
}
