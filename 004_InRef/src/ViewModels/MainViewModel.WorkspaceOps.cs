/*
 * Declares the result of detaching a board's packed assets and a record that captures an item's
 * asset source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using InRef.Models;
using InRef.Models.Assets;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    private sealed class DetachedBoardAssets
    {
        public DetachedBoardAssets(System.Collections.Generic.IReadOnlyDictionary<string, PackedAssetRecord> assetsById, string error)
        {
            AssetsById = assetsById;
            Error = error;
        }

        public System.Collections.Generic.IReadOnlyDictionary<string, PackedAssetRecord> AssetsById { get; }
        public string Error { get; }
        /// <summary>
        /// Success holds whenever Error is null, empty or whitespace, so an empty error string
        /// counts as success.
        /// </summary>
        public bool Success => string.IsNullOrWhiteSpace(Error);
    }

    private sealed partial record CollaborationAssetSourceSnapshot(
        Guid ItemId,
        string SourceIdentity,
        IReadOnlyList<string> Candidates,
        byte[] TransientBytes);
}
