/*
 * Runs a smoke check of the related-asset recommendations in AssetLibraryPackPreview against a
 * small hand-built catalogue. Run builds entries through the local Entry helper, and each one with
 * a preview points at a single temporary file. It then asserts the exact related list and its
 * order, including when the catalogue is reversed, plus edge cases for entries without a pack or
 * tags and for a null catalogue. Any failed check throws through Require; otherwise Run returns a
 * summary object of passed flags.
 */
using InRef.Controls;
using InRef.Models.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

public static class AssetLibraryRecommendationRegressionChecks
{
    public static object Run()
    {
        // A real temporary file backs every preview path, so entries with a preview point at an
        // existing file. The finally block removes it on every exit.
        string previewPath = Path.GetTempFileName();
        try
        {
            // The padded, mixed-case, repeated and empty tags are expected to count as two
            // distinct tags: stone and cliff.
            var chosen = Entry("chosen", "Selected", new[] { " stone ", "CLIFF", "stone", "" }, pack: "collection",
                kind: LocalAssetLibraryContentKind.Image);
            // This is the real parent: same pack id and provider as chosen. It has no preview, yet
            // it is expected first.
            var parent = Entry("collection", "Parent pack", provider: "store-a",
                kind: LocalAssetLibraryContentKind.AssetPack, preview: false);
            var foreignParent = Entry("collection", "Wrong provider pack", provider: "store-b",
                kind: LocalAssetLibraryContentKind.AssetPack);
            var best = Entry("best", "Z strongest match", new[] { "Stone", " cliff " });
            var repeated = Entry("repeated", "C repeated single tag", new[] { "stone", "STONE", "stone " });
            var tiedA = Entry("equal-a", "A tied match", new[] { "stone" });
            var tiedB = Entry("equal-b", "B tied match", new[] { "cliff" });
            // This entry reuses chosen's asset id under another provider and is still expected, so
            // provider is part of identity.
            var foreign = Entry("chosen", "D foreign matching image", new[] { "stone" },
                provider: "store-b");
            var revision = Entry("revision", "E current revision", new[] { "stone" },
                provider: "store-a", pack: "", revision: 2);
            var oldRevision = Entry("revision", "Old strongest match", new[] { "stone", "cliff" },
                revision: 1);
            // This entry differs from best only by letter case in id and provider. It is expected
            // to be dropped.
            var duplicate = Entry("BEST", best.Title, new[] { "stone", "cliff" },
                provider: "STORE-A", pack: "", revision: 0);
            var sibling = Entry("sibling", "Sibling without tags", provider: "store-a", pack: "collection",
                kind: LocalAssetLibraryContentKind.Image);
            // A tagged local file, a video and an entry without a preview are all expected to be
            // left out.
            var personal = Entry("personal", "Local tagged image", new[] { "stone", "cliff" }, "store-a", "",
                kind: LocalAssetLibraryContentKind.Image,
                origin: LocalAssetLibraryOrigin.LocalFile);
            var video = Entry("video", "Tagged video", new[] { "stone", "cliff" },
                kind: LocalAssetLibraryContentKind.Video);
            var missing = Entry("missing", "Tagged missing image", new[] { "stone", "cliff" },
                preview: false);

            // The catalogue is deliberately shuffled so the result cannot depend on input order.
            var catalogue = new[]
            {
                foreignParent, oldRevision, tiedB, repeated, duplicate, sibling, personal, video,
                missing, chosen, parent, best, tiedA, foreign, revision
            };
            // Order: the parent, then best with two matching tags despite its "Z" title. Then the
            // one-tag matches sorted by title: A, B, C (repeated, one distinct tag), D, E.
            LocalAssetLibraryEntry[] expected =
            {
                parent, best, tiedA, tiedB, repeated, foreign, revision
            };
            Require(AssetLibraryPackPreview.RelatedEntries(chosen, catalogue)
                    .SequenceEqual(expected),
                "Related assets lost parent priority, distinct-tag ranking, canonical revision, or provider identity.");
            // Reversing the input must give the same list, which proves equal scores are ordered
            // by content, not position.
            Require(AssetLibraryPackPreview.RelatedEntries(chosen, catalogue.Reverse())
                    .SequenceEqual(expected),
                "Reordering the catalogue changed equal-score recommendation ordering.");

            // This entry has no pack, so only tag matching can produce best, and the entry itself
            // must not appear.
            LocalAssetLibraryEntry ungrouped = Entry("ungrouped", "No pack", new[] { "stone" });
            Require(AssetLibraryPackPreview.HasRelatedPreviews(ungrouped, [ungrouped, best])
                    && AssetLibraryPackPreview.RelatedEntries(ungrouped, [ungrouped, best])
                        .SequenceEqual([best]),
                "An image without a pack lost matching-tag recommendations.");
            // This entry has no tags, so the parent is the only expected result.
            LocalAssetLibraryEntry untagged = Entry("untagged", "No tags", provider: "store-a", pack: "collection");
            Require(AssetLibraryPackPreview.RelatedEntries(untagged, catalogue)
                    .SequenceEqual([parent]),
                "An untagged image lost its real parent pack or gained unrelated images.");
            // Without the real parent, neither the other provider's pack nor an untagged sibling
            // may count.
            Require(!AssetLibraryPackPreview.HasRelatedPreviews(untagged, [untagged, sibling, foreignParent]),
                "A missing parent was replaced by a colliding provider pack or an unrelated sibling.");
            Require(!AssetLibraryPackPreview.HasRelatedPreviews(chosen, null),
                "An empty catalogue invented recommendations.");

            // These flags are constants, reached only after every Require above has passed.
            return new
            {
                imageOwnsPreview = true,
                parentHasNamedPreview = true,
                sameProviderCollisionOwnsPack = true,
                distinctTagRankingBeatsDuplicates = true,
                equalScoreOrderIsStable = true,
                currentRevisionWins = true,
                tieredNoTagMatchPreviously = true,
                untaggedImageUsesParent = true,
                colliderAndUnrelatedSiblingAreRejected = true
            };
        }
        finally
        {
            File.Delete(previewPath);
        }

        // Defaults give an ungrouped, untagged store image at revision 1 with a preview. A null
        // tag list becomes empty.
        LocalAssetLibraryEntry Entry(string id, string title,
            string[]? tags = null, string provider = "store-a", string pack = "",
            int revision = 1,
            LocalAssetLibraryContentKind kind = LocalAssetLibraryContentKind.Image,
            LocalAssetLibraryOrigin origin = LocalAssetLibraryOrigin.Store,
            bool preview = true) =>
            new()
            {
                AssetId = id,
                Title = title,
                ProviderId = provider,
                PackId = pack,
                AssetRevision = revision,
                Kind = kind,
                Origin = origin,
                Tags = tags ?? [],
                PreviewFilePath = preview ? previewPath : string.Empty
            };
    }

    /// <summary>
    /// This throws InvalidOperationException with the given message, which aborts the whole smoke
    /// run.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
