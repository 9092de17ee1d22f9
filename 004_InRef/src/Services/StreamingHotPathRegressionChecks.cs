/*
 * Self-checks that throw InvalidOperationException, through Require, on the first failed
 * expectation. Run does the pyramid-identity check first, then the tier-selection check. The
 * identity check builds one ImageItemViewModel and asserts that GetPyramidId matches
 * TilePyramidStore.ComputePyramidId, returns the same string instance when its inputs are
 * unchanged, and changes when the source, stamp or settings change. The tier check asserts
 * ChooseIdealLevel picks by Downscale whatever the list order, then measures this thread's
 * allocations over repeated lookups.
 */
using System;
using System.Collections.Generic;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

internal static class StreamingHotPathRegressionChecks
{
    internal static void Run()
    {
        CheckPyramidIdentityChanges();
        CheckIdealTierSelectionAndAllocation();
    }

    private static void CheckPyramidIdentityChanges()
    {
        const string source = @"C:\InRef-Fixtures\large-image.png";
        var item = new ImageItemViewModel(source, new FileStamp(11, 1024), 16384, 8192, true, false, false, null);
        string id = item.GetPyramidId(source, 256, 512, 8192);
        // The expected key passes the stamp's two values, 11 and 1024, straight to
        // ComputePyramidId, so the cached id must equal a freshly computed one.
        Require(id == TilePyramidStore.ComputePyramidId(source, 11, 1024, 256, 512, 8192),
            "The cached pyramid identity changed the on-disk cache key contract.");
        // ReferenceEquals demands the very same string instance, so rebuilding an equal string on
        // a repeat call still fails.
        Require(ReferenceEquals(id, item.GetPyramidId(source, 256, 512, 8192)),
            "A repeated viewport request rebuilt its unchanged pyramid identity.");
        Require(item.GetPyramidId(source + ".replacement", 256, 512, 8192) != id,
            "Changing the source reused a stale pyramid identity.");
        Require(item.GetPyramidId(source, 128, 512, 8192) != id,
            "Changing tile size reused a stale pyramid identity.");
        Require(item.GetPyramidId(source, 256, 1024, 8192) != id,
            "Changing bootstrap detail reused a stale pyramid identity.");
        Require(item.GetPyramidId(source, 256, 512, 4096) != id,
            "Changing maximum detail reused a stale pyramid identity.");

        // Only the stamp changes here (11 to 12, then 1024 to 2048), and each change must produce
        // a new id.
        item.UpdateSource(source, new FileStamp(12, 1024), 16384, 8192, true, false, false, null);
        string rewritten = item.GetPyramidId(source, 256, 512, 8192);
        Require(rewritten != id, "Rewriting a source reused its old pyramid identity.");
        item.UpdateSource(source, new FileStamp(12, 2048), 16384, 8192, true, false, false, null);
        Require(item.GetPyramidId(source, 256, 512, 8192) != rewritten,
            "Changing source length reused a stale pyramid identity.");

        // Bootstrap 4096 and 8192 with maximum 8192 are expected to map to one key, so the second
        // call must return the first call's instance.
        string normalized = item.GetPyramidId(source, 256, 4096, 8192);
        Require(ReferenceEquals(normalized, item.GetPyramidId(source, 256, 8192, 8192)),
            "Equivalent normalized bootstrap settings rebuilt the same cache key.");
        // After InvalidatePyramid, Manifest must be null and PyramidId empty, yet GetPyramidId
        // must still return the earlier instance.
        item.InvalidatePyramid();
        Require(item.Manifest == null && item.PyramidId.Length == 0 &&
            ReferenceEquals(normalized, item.GetPyramidId(source, 256, 8192, 8192)),
            "Discarding a manifest either retained stale readiness or rebuilt unchanged source identity.");
    }

    private static void CheckIdealTierSelectionAndAllocation()
    {
        // The levels are deliberately unordered and include the non-power-of-two 3.
        var manifest = new TilePyramidManifest
        {
            Levels = new List<TilePyramidManifest.Level>
            {
                new() { Downscale = 8 },
                new() { Downscale = 1 },
                new() { Downscale = 3 },
                new() { Downscale = 16 },
                new() { Downscale = 2 },
                new() { Downscale = 4 },
            },
        };

        // 0.125 is exactly 1/8, so D8 is expected. 0.26 lies between 1/4 and 1/3, and 3 is
        // expected. Scale 2 expects 1, and scale 0 expects the coarsest, 16.
        Require(ImageItemViewModel.ChooseIdealLevel(manifest, 0.125).Downscale == 8,
            "The exact pixel-density boundary did not choose D8.");
        Require(ImageItemViewModel.ChooseIdealLevel(manifest, 0.26).Downscale == 3,
            "Tier selection discarded an eligible non-power-of-two level.");
        Require(ImageItemViewModel.ChooseIdealLevel(manifest, 2).Downscale == 1,
            "Magnification did not retain the finest source level.");
        Require(ImageItemViewModel.ChooseIdealLevel(manifest, 0).Downscale == 16,
            "A near-zero viewport scale did not retain the coarsest level.");
        // Reverses the list in place so the same boundary runs again on the opposite order.
        manifest.Levels.Reverse();
        Require(ImageItemViewModel.ChooseIdealLevel(manifest, 0.125).Downscale == 8,
            "Reversing persisted manifest order changed pixel-density selection.");

        var item = new ImageItemViewModel(@"C:\InRef-Fixtures\large-image.png", new FileStamp(11, 1024), 16384, 8192, true, false, false, null);
        // Warm-up runs so that first-call allocations fall outside the measured window.
        for (int i = 0; i < 1000; i++)
        {
            item.GetPyramidId(@"C:\InRef-Fixtures\large-image.png", 256, 512, 8192);
            ImageItemViewModel.ChooseIdealLevel(manifest, 0.125);
        }

        // Counts only this thread's allocations. The limit of 1024 bytes over 20000 iterations is
        // about 0.05 bytes per iteration, which leaves no room for a per-call allocation.
        long before = GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 20000; i++)
        {
            item.GetPyramidId(@"C:\InRef-Fixtures\large-image.png", 256, 512, 8192);
            ImageItemViewModel.ChooseIdealLevel(manifest, 0.125);
        }
        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        Require(allocated <= 1024,
            $"Repeated ready-image viewport lookups allocated {allocated} bytes instead of reusing identity and tiers.");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
