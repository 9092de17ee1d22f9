/*
 * Checks that a FileChangeWatcher tracking a file reports that file's path when a save renames a
 * temp file onto it, failing if no callback arrives within five seconds.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using InRef.Services;
using Xunit;

namespace InRef.Tests.Services;

public class FileChangeWatcherTests
{
    [Fact]
    public async Task EditorSaveByRenamingTempOntoTrackedFileFiresForTrackedPath()
    {
        var dir = Directory.CreateTempSubdirectory("inref-watch-").FullName;
        try
        {
            var board = Path.Combine(dir, "board.inref");
            var temp = Path.Combine(dir, "board.tmp");
            File.WriteAllText(board, "old");
            var fired = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The callback ignores other paths, so events for the temp or backup file don't
            // complete the task.
            using var watcher = new FileChangeWatcher(p => { if (p == board) fired.TrySetResult(p); });
            watcher.Track(board);

            File.WriteAllText(temp, "new");
            // The tracked path briefly doesn't exist between these two moves.
            File.Move(board, board + ".bak");
            File.Move(temp, board);

            // WhenAny returns the callback task only if it finishes before the delay.
            Assert.Same(fired.Task, await Task.WhenAny(fired.Task, Task.Delay(5000)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
