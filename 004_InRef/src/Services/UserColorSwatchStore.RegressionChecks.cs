/*
 * Exercises the user colour swatch store end to end against a throwaway file in a fresh temporary
 * folder. It throws InvalidOperationException with a message at the first failed expectation. It
 * checks an empty start, adding 96 distinct colours with duplicates refused, saved order and
 * alpha, the JSON shape on disk, removal, the save and remove context-menu items, reload, and
 * recovery from the .bak copy after the main file is damaged. The folder is deleted afterwards
 * even on failure, and deletion errors are ignored.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace InRef.Services;

internal static class UserColorSwatchRegressionChecks
{
    internal static void Run()
    {
        // A new GUID folder for each run keeps files from earlier runs out of the empty-store
        // check.
        var directory = Path.Combine(Path.GetTempPath(), "InRef", "ColorSwatchRegression", Guid.NewGuid().ToString("N"));
        var path = Path.Combine(directory, "color-swatches.json");
        Directory.CreateDirectory(directory);

        try
        {
            // The store uses the temporary file until this handle is disposed at the end of the
            // try block.
            using var redirect = UserColorSwatchStore.UseStorageFileForDiagnostics(path);
            Require(UserColorSwatchStore.Snapshot().Count == 0, "A new user swatch store was not empty.");

            // Each colour ORs alpha 0x40 into index times 0x010203; index 2 gives 0x40020406.
            // Index 95 gives 0x5FBE1D, below 0x01000000, so all 96 values are distinct and keep
            // alpha 0x40.
            var colors = Enumerable.Range(0, 96).Select(index => unchecked(0x40000000 | (uint)(index * 0x010203))).ToArray();
            foreach (var color in colors)
            {
                Require(UserColorSwatchStore.Add(color), $"Could not save swatch #{color:X8}.");
            }
            // Index 12 is already stored, so Add must return false and leave the order unchanged.
            Require(!UserColorSwatchStore.Add(colors[12]), "A duplicate swatch was added twice.");
            Require(UserColorSwatchStore.Snapshot().SequenceEqual(colors), "More than 32 swatches did not retain their exact order and alpha values.");
            Require(File.Exists(path), "The app-wide swatch file was not written.");

            using (var document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                var root = document.RootElement;
                Require(root.GetProperty("schemaVersion").GetInt32() == 1, "The saved swatch file did not use schema v1.");
                Require(root.GetProperty("colorsArgb").GetArrayLength() == colors.Length, "The saved swatch file did not persist all 96 colours.");
            }

            Require(UserColorSwatchStore.Remove(colors[0]), "The first swatch could not be removed.");
            Require(UserColorSwatchStore.Remove(colors[48]), "A middle swatch could not be removed.");
            Require(UserColorSwatchStore.Remove(colors[^1]), "The last swatch could not be removed.");
            // The expected list is the original with indexes 0, 48 and 95 dropped, in the original
            // order.
            var expectedAfterRemove = colors.Where((_, index) => index != 0 && index != 48 && index != colors.Length - 1).ToArray();
            Require(UserColorSwatchStore.Snapshot().SequenceEqual(expectedAfterRemove), "Removing swatches changed the remaining order.");

            const uint probeColor = 0x7F40BC56u;
            var contextChanges = 0;
            var host = new Border();
            // The menu holds one item, chosen by whether the colour is saved. The callback counts
            // changes, so each click must raise the count by exactly one.
            var addMenu = ColorPickerService.CreateSavedSwatchContextMenu(host, probeColor, () => contextChanges++);
            var addItem = addMenu.Items.OfType<MenuItem>().Single();
            Require(addItem.Uid == "saved-colour-swatch.add" && string.Equals(addItem.Header as string, "Save to Swatches", StringComparison.Ordinal),
                "An unsaved colour did not expose the shared right-click save action.");
            // Raising Click directly runs the item's handler without showing the menu.
            addItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Require(UserColorSwatchStore.Contains(probeColor) && contextChanges == 1, "The shared right-click action did not save the colour.");

            var removeMenu = ColorPickerService.CreateSavedSwatchContextMenu(host, probeColor, () => contextChanges++);
            var removeItem = removeMenu.Items.OfType<MenuItem>().Single();
            Require(removeItem.Uid == "saved-colour-swatch.remove" && string.Equals(removeItem.Header as string, "Remove from Swatches", StringComparison.Ordinal),
                "A saved colour did not expose the shared right-click remove action.");
            removeItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Require(!UserColorSwatchStore.Contains(probeColor) && contextChanges == 2, "The shared right-click action did not remove the colour.");
            Require(string.IsNullOrWhiteSpace(UserColorSwatchStore.LastPersistenceError), UserColorSwatchStore.LastPersistenceError ?? "Swatch persistence failed.");

            var remainingBeforeReload = UserColorSwatchStore.Snapshot().ToArray();
            // A second redirect to the same path must load from disk, so the comparison checks
            // persisted state rather than memory.
            using (UserColorSwatchStore.UseStorageFileForDiagnostics(path))
            {
                Require(UserColorSwatchStore.Snapshot().SequenceEqual(remainingBeforeReload), "Saved swatches did not reload with their exact order and alpha values.");
            }

            // A .bak file must exist beside the main file after these saves. Its colours, which
            // may lag the latest save, are read as the expected recovery result.
            var backupPath = path + ".bak";
            Require(File.Exists(backupPath), "The recoverable swatch backup was not retained.");
            uint[] expectedFromBackup;
            using (var backupDocument = JsonDocument.Parse(File.ReadAllText(backupPath)))
            {
                expectedFromBackup = backupDocument.RootElement.GetProperty("colorsArgb")
                    .EnumerateArray()
                    .Select(static value => value.GetUInt32())
                    .ToArray();
            }

            // Damaging the main file forces the next load to fall back to the backup and report
            // this through LastPersistenceError.
            File.WriteAllText(path, "{ invalid swatch json");
            using var backupRedirect = UserColorSwatchStore.UseStorageFileForDiagnostics(path);
            Require(UserColorSwatchStore.Snapshot().SequenceEqual(expectedFromBackup), "A damaged swatch file was not recovered from its backup.");
            Require(UserColorSwatchStore.LastPersistenceError?.Contains("recovered from backup", StringComparison.OrdinalIgnoreCase) == true,
                "Backup recovery did not surface a user-visible warning.");
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception from a failed
            // check.
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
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
}
