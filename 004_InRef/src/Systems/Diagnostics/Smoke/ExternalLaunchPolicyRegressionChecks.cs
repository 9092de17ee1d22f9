/*
 * Checks that external-launch rules reject dangerous link and video targets after a board package
 * is saved and reloaded, while HTTPS, mail and explicitly trusted local files still open.
 * TryRunFromArgs runs the checks only when its switch is present and turns any exception into exit
 * code 1. Run makes a unique temporary folder, passes it to RunCraftedPackageFixture and deletes
 * it afterwards. Later checks find restored items by position, so reordering or adding document
 * items breaks them. Each TryLaunch call gets a delegate that only records its target; the checks
 * read the count and last entry of that shared list.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Owner-only, single-shot launch guardrails; no command, watcher, timer, or network activity outside the call.
/// </summary>
internal static class ExternalLaunchPolicyRegressionChecks {
    /// <summary>
    /// Matched case-insensitively against each argument, so any casing of the switch triggers the
    /// run.
    /// </summary>
    internal const string CommandLineSwitch = "--external-launch-security-smoke";

    /// <summary>
    /// With no matching argument this returns false and leaves exitCode at 0. Otherwise it returns
    /// true, and exitCode is 0 on a pass or 1 when any exception escapes.
    /// </summary>
    internal static bool TryRunFromArgs(string[] args, out int exitCode) {
        exitCode = 0;
        if (!Array.Exists(args, arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase))) {
            return false;
        }

        // Any exception is caught and written with its full text, whether from a Require failure
        // or from file I/O.
        try {
            Run();
            Console.WriteLine("PASS: ExternalLaunchPolicyRegressionChecks");
        }
        catch (Exception exception) {
            Console.Error.WriteLine($"FAIL: ExternalLaunchPolicyRegressionChecks - {exception}");
            exitCode = 1;
        }

        return true;
    }

    internal static void Run() {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
        // under the temp path.
        var fixtureRoot = Path.Combine(
            Path.GetTempPath(),
            "InRef",
            "ExternalLaunchPolicyRegression",
            Guid.NewGuid().ToString("N"));
        try {
            RunCraftedPackageFixture(fixtureRoot);
        }
        finally {
            // Swallowing errors here keeps a failed delete in the finally block from replacing the
            // exception that made a check fail.
            try {
                if (Directory.Exists(fixtureRoot)) {
                    Directory.Delete(fixtureRoot, recursive: true);
                }
            }
            catch {
                // The diagnostic never launches run/protocol payloads, but cleanup remains best-effort.
            }
        }
    }

    /// <summary>
    /// The caller must supply a writable folder. Called directly, this leaves its payload, video
    /// and document files behind.
    /// </summary>
    internal static void RunCraftedPackageFixture(string fixtureRoot) {
        Directory.CreateDirectory(fixtureRoot);
        // Creates six payload files. With six targets the restored layout is: items 0–5
        // executables, 6 script, 7 web, 8 mail, 9–12 videos.
        var unsafeTargets = CreateMaliciousTargets(fixtureRoot);
        const string safeVideoEmbed = "https://video.example.test/embed/safe";
        const string safeReferenceUrl = "https://example.test/reference";
        const string safeMailAddress = "mailto:artist@example.test";

        var path = Path.Combine(fixtureRoot, "malicious-launch-targets.inref");
        var document = new BoardDocument {
            Items = new List<BoardDocument.BoardItemDto>()
        };
        // The first executable target is stored as a file URI, the others as
        // plain paths.
        for (var i = 0; i < unsafeTargets.Count; i++) {
            var target = i == 0 ? new Uri(unsafeTargets[i]).AbsoluteUri : unsafeTargets[i];
            document.Items.Add(new BoardDocument.BoardItemDto {
                Id = Guid.NewGuid(),
                Kind = (byte)ImageItemViewModel.BoardObjectKind.Text,
                Text = "open",
                TextHyperlinks = new List<TextHyperlinkSpan> {
                    new TextHyperlinkSpan { Start = 0, Length = 4, Target = target }
                }
            });
        }

        // Lands at index unsafeTargets.Count (6). This script-scheme link is expected to be
        // dropped by normalization, not just refused at launch.
        document.Items.Add(new BoardDocument.BoardItemDto {
            Id = Guid.NewGuid(),
            Kind = (byte)ImageItemViewModel.BoardObjectKind.Text,
            Text = "script",
            TextHyperlinks = new List<TextHyperlinkSpan> {
                new TextHyperlinkSpan { Start = 0, Length = 6, Target = "javascript:alert(1)" }
            }
        });
        document.Items.Add(new BoardDocument.BoardItemDto {
            Id = Guid.NewGuid(),
            Kind = (byte)ImageItemViewModel.BoardObjectKind.Text,
            Text = "web",
            TextHyperlinks = new List<TextHyperlinkSpan> {
                new TextHyperlinkSpan { Start = 0, Length = 3, Target = safeReferenceUrl }
            }
        });
        document.Items.Add(new BoardDocument.BoardItemDto {
            Id = Guid.NewGuid(),
            Kind = (byte)ImageItemViewModel.BoardObjectKind.Text,
            Text = "mail",
            TextHyperlinks = new List<TextHyperlinkSpan> {
                new TextHyperlinkSpan { Start = 0, Length = 4, Target = safeMailAddress }
            }
        });
        // The first three videos pair a rejected primary target (executable,
        // custom scheme, mail address) with a safe HTTPS embed; the fourth has
        // an executable primary target and no embed at all.
        document.Items.Add(CreateVideoDto(unsafeTargets[1], safeVideoEmbed));
        // A custom scheme as the primary video target, which must fall back to the embed like the
        // executable case.
        document.Items.Add(CreateVideoDto("inref-test:run-payload", safeVideoEmbed));
        document.Items.Add(CreateVideoDto(safeMailAddress, safeVideoEmbed));
        // With an empty embed there is nothing to fall back to, so this item must fail to launch
        // outright.
        document.Items.Add(CreateVideoDto(unsafeTargets[1], string.Empty));

        // The round trip means every check below runs on data as read back from disk, not on the
        // objects built above.
        InRefProjectFormat.Save(path, document);
        var restored = InRefProjectFormat.Load(path);
        // Shared by all later checks; entries pile up, so expected counts depend on the order of
        // the checks.
        var launchedTargets = new List<string>();

        // Returning true simulates a launch that succeeded, so TryLaunch's result shows the policy
        // decision, not a launcher failure.
        bool CountLaunch(string target) {
            launchedTargets.Add(target);
            return true;
        }

        // TextHyperlinkService normalization keeps the restored executable
        // targets; launch policy must independently reject each of them.
        foreach (var restoredItem in restored.Items.Take(unsafeTargets.Count)) {
            var spans = TextHyperlinkService.NormalizeSpans(
                restoredItem.Text ?? string.Empty,
                restoredItem.TextHyperlinks);
            // If normalization dropped the span, the rejection check below would pass without
            // testing the launch policy at all.
            Require(
                spans.Count == 1,
                "A local executable fixture was unexpectedly discarded before the launch-policy check.");
            Require(
                !TextHyperlinkService.TryLaunch(spans[0], CountLaunch, out _),
                "A restored executable text target was accepted for launch.");
        }

        Require(
            launchedTargets.Count == 0,
            "A restored executable text target reached the injected launcher.");

        // Index 6, the script-scheme item. An empty span list plus an unchanged launch count
        // counts as a pass.
        var customSchemeItem = restored.Items[unsafeTargets.Count];
        Require(
            TextHyperlinkService
                .NormalizeSpans(customSchemeItem.Text ?? string.Empty, customSchemeItem.TextHyperlinks)
                .Count == 0
                && launchedTargets.Count == 0,
            "A restored custom-scheme text link survived normalization or reached the launcher.");

        // webIndex is 7, just past the script item.
        var webIndex = unsafeTargets.Count + 1;
        var webItem = restored.Items[webIndex];
        // Single() throws if normalization kept more or fewer than one span. Nothing has launched
        // yet, so the count must go from 0 to 1.
        Require(
            TextHyperlinkService.TryLaunch(
                    TextHyperlinkService.NormalizeSpans(
                        webItem.Text ?? string.Empty,
                        webItem.TextHyperlinks).Single(),
                    CountLaunch,
                    out _)
                && launchedTargets.Count == 1
                && string.Equals(launchedTargets[0], safeReferenceUrl, StringComparison.Ordinal),
            "A restored HTTPS text link did not retain safe browser behavior.");

        // Index 8. The mail link must become the second recorded launch.
        var mailItem = restored.Items[webIndex + 1];
        Require(
            TextHyperlinkService.TryLaunch(
                    TextHyperlinkService.NormalizeSpans(
                        mailItem.Text ?? string.Empty,
                        mailItem.TextHyperlinks).Single(),
                    CountLaunch,
                    out _)
                && launchedTargets.Count == 2
                && launchedTargets[1].StartsWith("mailto:", StringComparison.OrdinalIgnoreCase),
            "A restored mail text link did not retain safe mail behavior.");

        // videoIndex is 9, so the loop covers items 9, 10 and 11.
        var videoIndex = webIndex + 2;
        // Rejected primary target + safe embed — every launch shape.
        for (var attempt = 0; attempt < 3; attempt++) {
            // With preferEmbed false the primary target is tried first. Success must therefore
            // come from falling back to the HTTPS embed.
            Require(
                VideoExternalLaunchService.TryLaunch(
                    RestoreVideo(restored.Items[videoIndex + attempt]),
                    preferEmbed: false,
                    CountLaunch,
                    out _),
                "A safe video embed was not selected after rejecting an unsafe primary target.");
            // The last recorded target must be the embed, not the rejected primary. After the loop
            // the list holds five entries.
            Require(
                string.Equals(
                    launchedTargets[^1],
                    safeVideoEmbed,
                    StringComparison.Ordinal),
                "An unsafe video primary target shadowed its safe HTTPS embed.");
        }

        // A baseline, so the check below can confirm that the failed attempt recorded nothing.
        var launchesBeforeUnsafeVideo = launchedTargets.Count;
        Require(
            !VideoExternalLaunchService.TryLaunch(
                RestoreVideo(restored.Items[videoIndex + 3]),
                preferEmbed: false,
                CountLaunch,
                out _)
            && launchedTargets.Count == launchesBeforeUnsafeVideo,
            "A restored unsafe-only video target reached the injected launcher.");

        var localVideoPath = Path.Combine(fixtureRoot, "selected.mp4");
        File.WriteAllBytes(localVideoPath, [0, 0, 0, 24]);
        // This DTO is never saved. RestoreVideo builds a view model straight from it, like one
        // loaded from a package.
        var restoredLocalVideo = RestoreVideo(CreateVideoDto(localVideoPath, string.Empty));
        // The file exists on disk, yet launch must fail until trust is granted at runtime.
        Require(
            !VideoExternalLaunchService.TryLaunch(restoredLocalVideo, preferEmbed: false, CountLaunch, out _),
            "A restored local video launched without runtime trust.");
        // The trust call and the next launch use the same view-model object. A freshly restored
        // one starts untrusted, as the check above shows.
        VideoExternalLaunchService.TrustExplicitLocalFile(restoredLocalVideo, localVideoPath);
        // Expects the launcher to receive the full path, compared case-insensitively.
        Require(
            VideoExternalLaunchService.TryLaunch(restoredLocalVideo, preferEmbed: false, CountLaunch, out _)
            && string.Equals(
                launchedTargets[^1],
                Path.GetFullPath(localVideoPath),
                StringComparison.OrdinalIgnoreCase),
            "An explicitly selected supported local video did not retain external-open behavior.");

        var localDocumentPath = Path.Combine(fixtureRoot, "selected.pdf");
        File.WriteAllText(localDocumentPath, "diagnostic");
        // A text item whose TextHyperlinks property is swapped between a hand-built span and one
        // from ApplyLink.
        var localText = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            240,
            80,
            false,
            false,
            false,
            null) { Kind = ImageItemViewModel.BoardObjectKind.Text, TextContent = "open" };
        // Builds the span through the editing path. The out values are ignored; only the returned
        // spans matter.
        var localLinks = TextHyperlinkService.ApplyLink(
            "open", Array.Empty<TextHyperlinkSpan>(), 0, 4, localDocumentPath, out _, out _, out _);
        // A hand-built span with the same target stands in for one restored from a file, which has
        // never been through ApplyLink.
        localText.TextHyperlinks = new[] {
            new TextHyperlinkSpan { Start = 0, Length = 4, Target = localDocumentPath }
        };
        var launchesBeforeLocalDocument = launchedTargets.Count;
        // The path alone must not grant launch rights, even for a supported document type.
        Require(
            !TextHyperlinkService.TryLaunch(
                localText.TextHyperlinks.Single(), CountLaunch, out _)
                && launchedTargets.Count == launchesBeforeLocalDocument,
            "A restored supported local document inherited launch trust from its path string.");
        // Swapping in the ApplyLink spans must be enough for the same target to launch.
        localText.TextHyperlinks = localLinks;
        Require(
            localLinks.Count == 1
            && TextHyperlinkService.TryLaunch(
                localText.TextHyperlinks.Single(), CountLaunch, out _)
            && string.Equals(
                launchedTargets[^1],
                Path.GetFullPath(localDocumentPath),
                StringComparison.OrdinalIgnoreCase),
            "Reapplying an equivalent supported local link did not transfer runtime-only trust.");

        // Even with explicitlyTrustedLocalFile set, a script scheme must be refused at the central
        // policy.
        Require(
            !ExternalLaunchPolicy.TryLaunch(
                "javascript:alert(1)",
                ExternalLaunchPurpose.TextHyperlink,
                explicitlyTrustedLocalFile: true,
                CountLaunch,
                out _),
            "A custom script scheme was accepted by the central launch policy.");
    }

    /// <summary>
    /// Writes harmless text under executable and shortcut extensions. Only the paths matter to the
    /// checks.
    /// </summary>
    private static List<string> CreateMaliciousTargets(string root) {
        var targets = new List<string>();
        foreach (var extension in new[] { ".exe", ".cmd", ".bat", ".com", ".ps1", ".lnk" }) {
            var target = Path.Combine(root, "payload" + extension);
            File.WriteAllText(target, "diagnostic payload - never execute");
            targets.Add(target);
        }

        return targets;
    }

    /// <summary>
    /// Every video item uses the same web-embed, provider and host kinds, so only the two URLs
    /// differ between cases.
    /// </summary>
    private static BoardDocument.BoardItemDto CreateVideoDto(string videoUrl, string embedUrl) =>
        new() {
            Id = Guid.NewGuid(),
            Kind = (byte)ImageItemViewModel.BoardObjectKind.Video,
            VideoSourceKind = (byte)VideoSourceKind.WebEmbed,
            VideoProvider = (byte?)VideoProviderKind.YouTube,
            VideoPlaybackHostKind = (byte)VideoPlaybackHostKind.WebViewEmbed,
            VideoUrl = videoUrl,
            VideoEmbedUrl = embedUrl
        };

    /// <summary>
    /// A null enum value in the DTO becomes 0 and a null URL becomes an empty string. The
    /// dimensions only need to be valid for construction.
    /// </summary>
    private static ImageItemViewModel RestoreVideo(BoardDocument.BoardItemDto dto) =>
        new(
            path: string.Empty,
            stamp: new FileStamp(0, 0),
            pixelW: 560,
            pixelH: 315,
            useTiles: false,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null) {
            Kind = ImageItemViewModel.BoardObjectKind.Video,
            VideoSourceKind = (VideoSourceKind)(dto.VideoSourceKind ?? 0),
            VideoProvider = (VideoProviderKind)(dto.VideoProvider ?? 0),
            VideoPlaybackHostKind = (VideoPlaybackHostKind)(dto.VideoPlaybackHostKind ?? 0),
            VideoUrl = dto.VideoUrl ?? string.Empty,
            VideoEmbedUrl = dto.VideoEmbedUrl ?? string.Empty
        };

    /// <summary>
    /// Failures surface as InvalidDataException with the given message, which TryRunFromArgs
    /// prints.
    /// </summary>
    private static void Require(bool condition, string message) {
        if (!condition) {
            throw new InvalidDataException(message);
        }
    }
}
