/*
 * Reapplies a saved board document to a live board by copying only per-item transforms, when the
 * two documents differ in nothing else. Each document can be hashed over its full JSON or with
 * every item's transform fields dropped. TryApply compares the transform-invariant hashes, checks
 * that live items match target items one-to-one by Id, then writes each target transform into its
 * item, parents first, inside a position batch; a false result leaves the board unchanged.
 */
using InRef.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace InRef.ViewModels {
    internal static class HistoryTransformFastPath {
        private static readonly JsonSerializerOptions DefaultHashOptions = new() {
            WriteIndented = false
        };

        /// <summary>
        /// Same serialization as DefaultHashOptions except that item X, Y, Scale, Rotation,
        /// FlipHorizontal, FlipVertical and ImageWarp are omitted, so documents differing only in
        /// those fields hash equally.
        /// </summary>
        private static readonly JsonSerializerOptions TransformInvariantHashOptions =
            CreateTransformInvariantHashOptions();

        internal static string ComputeDocumentHash(BoardDocument document) {
            return ComputeHash(document, DefaultHashOptions);
        }

        internal static string ComputeTransformInvariantDocumentHash(BoardDocument document) {
            return ComputeHash(document, TransformInvariantHashOptions);
        }

        internal static bool TryApply(
            BoardViewModel board,
            BoardDocument current,
            string currentTransformInvariantHash,
            BoardDocument target,
            string targetTransformInvariantHash) {
            // Equal transform-invariant hashes mean the documents can differ only in transform
            // fields; the count check catches a live board whose item set no longer matches the
            // target.
            if (current.Version != 57 ||
                target.Version != 57 ||
                !string.Equals(
                    currentTransformInvariantHash,
                    targetTransformInvariantHash,
                    StringComparison.Ordinal) ||
                board.Items.Count != target.Items.Count) {
                return false;
            }

            // Duplicate Ids in the target keep only the first entry; the smaller distinct count
            // then fails the next check, so duplicates reject the fast path.
            var targetById = target.Items
                .GroupBy(item => item.Id)
                .ToDictionary(group => group.Key, group => group.First());
            if (targetById.Count != board.Items.Count ||
                board.Items.Any(item => !targetById.ContainsKey(item.Id))) {
                return false;
            }

            var depthById = new Dictionary<Guid, int>();
            // Depth counts ancestors through target snapshots and is memoized per Id; for example,
            // C under B under A gives 2. A parent missing from the target or an Id already seen
            // ends the walk, so cycles terminate.
            int GetDepth(ImageItemViewModel item) {
                if (depthById.TryGetValue(item.Id, out int cached)) return cached;
                int depth = 0;
                Guid? parentId = item.ParentId;
                var seen = new HashSet<Guid> { item.Id };
                while (parentId.HasValue &&
                       targetById.TryGetValue(parentId.Value, out var parent) &&
                       seen.Add(parent.Id)) {
                    depth++;
                    parentId = parent.ParentId;
                }
                return depthById[item.Id] = depth;
            }

            using var _ = board.BeginInteractivePositionBatch();
            // Sorting by depth assigns parents before their children.
            foreach (var item in board.Items.OrderBy(GetDepth)) {
                var snapshot = targetById[item.Id];
                item.X = snapshot.X;
                item.Y = snapshot.Y;
                item.Scale = snapshot.Scale;
                item.Rotation = snapshot.Rotation;
                item.FlipHorizontal = snapshot.FlipHorizontal;
                item.FlipVertical = snapshot.FlipVertical;
                item.ImageWarp.CopyFrom(snapshot.ImageWarp);
            }
            return true;
        }

        private static JsonSerializerOptions CreateTransformInvariantHashOptions() {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(typeInfo => {
                if (typeInfo.Type != typeof(BoardDocument.BoardItemDto)) return;
                // Walks backward so RemoveAt does not shift properties not yet examined.
                for (int i = typeInfo.Properties.Count - 1; i >= 0; i--) {
                    var name = typeInfo.Properties[i].Name;
                    if (name is "X" or "Y" or "Scale" or "Rotation" or
                        "FlipHorizontal" or "FlipVertical" or "ImageWarp") {
                        typeInfo.Properties.RemoveAt(i);
                    }
                }
            });
            return new JsonSerializerOptions {
                WriteIndented = false,
                TypeInfoResolver = resolver
            };
        }

        private static string ComputeHash(
            BoardDocument document,
            JsonSerializerOptions options) {
            try {
                return Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        JsonSerializer.SerializeToUtf8Bytes(document, options)));
            }
            catch {
                // On serialization failure a fresh random string is returned, so a failed hash
                // never equals another and TryApply declines.
                return Guid.NewGuid().ToString("N");
            }
        }
    }
}
