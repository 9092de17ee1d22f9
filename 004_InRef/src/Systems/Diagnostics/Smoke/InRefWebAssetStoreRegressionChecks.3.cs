using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Exercises the native Store contract against the real web harness.</summary>
public static partial class InRefWebAssetStoreRegressionChecks
{
    private sealed partial class OwnedCatalogCheck
    {
        internal async Task VerifyOwnedOriginalAsync(string label)
        {
            // Prove an already-owned catalog item is visible as an owned desktop tile
            // and that its original download matches the catalog hash.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(this.webOrigin, "/api/v1/me/catalog?limit=100"));

            HttpResponseMessage response = null;

            JsonDocument json = null;

            try
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.token);
                response = await this.http.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                json = JsonDocument.Parse(bytes);
                // Single requires the asset to appear exactly once in the first page of up to 100
                // catalog items; an asset that is absent, listed twice or beyond that page fails
                // the check with an exception.
                JsonElement catalogItem = json.RootElement.GetProperty("items").EnumerateArray()
                    .Single(item => item.GetProperty("id").GetString() == this.assetId);
                // The catalog's revision and hash are the reference values: the tile has to show
                // this same revision, and the download has to hash to this value.
                int revision = catalogItem.GetProperty("revision").GetInt32();
                string hash = catalogItem.GetProperty("sha256").GetString();
                IEnumerable<LocalAssetLibraryEntry> entries = (await this.provider.BrowseLibraryEntriesAsync()
                    .ConfigureAwait(false)).Entries;
                Require(entries.Any(entry => entry.AssetId == this.assetId && entry.IsOwned
                    && entry.AssetRevision == revision), label + " could not see the retained owned desktop tile.");
                // The false argument is passed through to AcquireAsync as given; the result counts
                // only if it reports success and the destination file exists on disk.
                NetworkTestAssetAcquireResult result = await this.provider.AcquireAsync(this.assetId, false).ConfigureAwait(false);
                bool ownedOpenFile = result.Success && File.Exists(result.DestinationPath);
                if (ownedOpenFile)
                {
                    // Catalog hashes may come in either case, and ToHexString returns upper case,
                    // so the comparison ignores case.
                    ownedOpenFile = string.Equals(Convert.ToHexString(SHA256.HashData(
                        await File.ReadAllBytesAsync(result.DestinationPath).ConfigureAwait(false))), hash,
                        StringComparison.OrdinalIgnoreCase);
                }
                Require(ownedOpenFile, label + " failed real original download verification.");
            }
            finally
            {
                // Resources are disposed in reverse order of creation, and each is null-checked
                // because an early failure leaves the later ones unassigned.
                if (json is not null)
                {
                    json.Dispose();
                }

                if (response is not null)
                {
                    response.Dispose();
                }

                if (request is not null)
                {
                    request.Dispose();
                }
            }
        }

        internal bool ExcludesAsset(LocalAssetLibraryEntry entry)
        {
            return entry.AssetId != this.assetId;
        }

        internal bool ExcludesAssetFromLibrary(LocalAssetLibraryEntry entry)
        {
            return entry.AssetId != this.assetId;
        }
    }

    private sealed class StoreFlowScope
    {
        public LocalAssetLibraryEntry[] entries;

        public AccountVaultFixtureHandler accountHandler;

        public bool checkoutOpened;

        public bool cashCheckoutOpened;

        public LocalAssetLibraryEntry fantasyPack;

        internal bool HasKind(LocalAssetLibraryContentKind kind)
        {
            return this.entries.Any(entry => entry.Kind == kind);
        }

        internal bool IsPurchaseCreated()
        {
            return this.accountHandler.PurchaseCreated;
        }

        internal bool OpenCheckout(Uri uri)
        {
            // The flag records whether this open hit the fixture checkout URI, and that same value
            // is returned to the caller; any other URI sets it to false.
            return this.checkoutOpened = uri == DeliveryFixtureHandler.CheckoutUri;
        }

        internal bool OpenCashCheckout(Uri uri)
        {
            return this.cashCheckoutOpened = uri == DeliveryFixtureHandler.CheckoutUri;
        }

        internal bool IsFantasyPackMaterial(LocalAssetLibraryEntry entry)
        {
            // An entry belongs to the pack when its PackId equals the fantasy pack's AssetId, and
            // only Material entries count.
            return entry.PackId == this.fantasyPack.AssetId && entry.Kind == LocalAssetLibraryContentKind.Material;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct AuthoredPackageCheck : IAsyncStateMachine
    {
        public int state;

        public AsyncTaskMethodBuilder builder;

        public string root;

        private bzv packageScope;

        private string packagePath;

        private MemoryStream packageStream;

        private ZipArchive archive;

        private Stream manifestStream;

        private JsonDocument manifest;

        private HttpClient fileSetClient;

        private HttpClient legacyClient;

        private InRefWebAssetStoreDelivery legacyDelivery;

        private InRefWebAssetStoreProvider.CatalogAssetRecord legacyAsset;

        private AssetStoreDownloadGrant legacyGrant;

        private ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            // Replay an authored customer ZIP, or a saved legacy Material map ZIP,
            // through the native delivery paths and verify every original file.
            byte[] packageBytes = null;
            string assetId = null;
            LocalAssetLibraryContentKind kind = default;
            int currentState = this.state;
            try
            {
                bool hasPackage = true;
                // Any state other than 0 or 1 means a fresh start: -1 and the -2 left by Reset
                // both pass this unsigned test, so only a resumed await skips the setup below.
                if ((uint)currentState > 1u)
                {
                    this.packageScope = new bzv();
                    this.packagePath = Environment.GetEnvironmentVariable("INREF_VAULT_PACKAGE_SMOKE_FILE");
                    // An unset or blank INREF_VAULT_PACKAGE_SMOKE_FILE skips the whole check, and
                    // the builder still completes with success rather than failing.
                    hasPackage = !string.IsNullOrWhiteSpace(this.packagePath);
                    if (hasPackage)
                    {
                        packageBytes = File.ReadAllBytes(this.packagePath);
                        this.packageStream = new MemoryStream(packageBytes);
                    }
                }

                if (hasPackage)
                {
                    try
                    {
                        if ((uint)currentState > 1u)
                        {
                            this.archive = new ZipArchive(this.packageStream, ZipArchiveMode.Read);
                        }

                        try
                        {
                            ZipArchiveEntry manifestEntry = null;
                            // When resuming from state 0 the archive was already classified as
                            // legacy before the suspension, so the flag is rebuilt from the state
                            // instead of from the manifest lookup.
                            bool legacyPackage = currentState == 0;
                            if ((uint)currentState > 1u)
                            {
                                manifestEntry = this.archive.GetEntry("inref-asset.json");
                                // A ZIP without inref-asset.json at its root is treated as a saved
                                // legacy Material package; anything carrying the manifest takes
                                // the authored customer path.
                                legacyPackage = manifestEntry is null;
                                if (legacyPackage)
                                {
                                    // The handler serves the package bytes themselves, so the
                                    // delivery downloads exactly the file read from disk and the
                                    // hashes below compare like with like.
                                    this.legacyClient = new HttpClient(new FileSetHandler(packageBytes, string.Empty));
                                }
                            }

                            if (legacyPackage)
                            {
                                ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter legacyAwaiter;
                                try
                                {
                                    if (currentState != 0)
                                    {
                                        this.legacyDelivery = new InRefWebAssetStoreDelivery(StoreOrigin, this.legacyClient,
                                            Path.Combine(this.root, "authored-legacy-material"), () => "fixture-token");
                                        this.legacyAsset = FileSetAsset("legacy-authored-fixture", LocalAssetLibraryContentKind.Material);
                                        this.legacyGrant = FileSetGrant(packageBytes, "legacy-material.zip", false);
                                        legacyAwaiter = this.legacyDelivery.DownloadAndInstallAsync(this.legacyAsset, this.legacyGrant)
                                            .ConfigureAwait(false).GetAwaiter();
                                        if (!legacyAwaiter.IsCompleted)
                                        {
                                            // The state is set before AwaitUnsafeOnCompleted so
                                            // that the resumed MoveNext lands in the else branch
                                            // below and skips the setup that already ran.
                                            currentState = 0;
                                            this.state = 0;
                                            this.awaiter = legacyAwaiter;
                                            this.builder.AwaitUnsafeOnCompleted(ref legacyAwaiter, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        legacyAwaiter = this.awaiter;
                                        this.awaiter = default;
                                        // Setting -1 marks the await as finished, which is what
                                        // lets the finally blocks dispose resources; while the
                                        // state is 0 or 1 they must stay alive across the
                                        // suspension.
                                        currentState = -1;
                                        this.state = -1;
                                    }

                                    string manifestPath = legacyAwaiter.GetResult();
                                    // Revision 1 here has to match the revision FileSetAsset gives
                                    // the legacy record, or the lookup finds no installed
                                    // material.
                                    LocalAssetMaterial material = this.legacyDelivery.TryGetInstalledMaterial(
                                        this.legacyAsset.Id, 1, this.legacyGrant.Sha256, this.legacyGrant.ByteSize);
                                    // The manifest path has to be the one the install returned,
                                    // and at least one companion map has to exist, so a
                                    // manifest-only install does not pass.
                                    Require(material is not null && material.SourceManifestPath == manifestPath
                                        && material.CompanionPaths.Count > 0, "The legacy authored material did not reach the native material consumer with verified maps.");
                                    // Directory entries end in '/' and have no bytes, so they are
                                    // left out; every other entry has to map to exactly one
                                    // installed file.
                                    foreach (ZipArchiveEntry entry in this.archive.Entries.Where(entry => !entry.FullName.EndsWith('/')))
                                    {
                                        using (Stream stream = entry.Open())
                                        {
                                            string installedPath = material.CompanionPaths.Append(material.SourceManifestPath)
                                                .Single(path => Path.GetFileName(path) == Path.GetFileName(entry.FullName));
                                            Require(SHA256.HashData(stream).SequenceEqual(SHA256.HashData(File.ReadAllBytes(installedPath))),
                                                "The legacy material download changed an authored original map or manifest.");
                                        }
                                    }

                                    Console.WriteLine("PASS: authored legacy material ZIP installs original maps through the native material adapter: " + Path.GetFileName(this.packagePath));
                                }
                                finally
                                {
                                    // The client is disposed only once the await has completed
                                    // (state below zero); during a suspension the state is still 0
                                    // and the client stays open for the resumed call.
                                    if (currentState < 0 && this.legacyClient != null)
                                    {
                                        this.legacyClient.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                if (currentState != 1)
                                {
                                    this.manifestStream = manifestEntry.Open();
                                }

                                try
                                {
                                    if (currentState != 1)
                                    {
                                        this.manifest = JsonDocument.Parse(this.manifestStream);
                                    }

                                    try
                                    {
                                        if (currentState != 1)
                                        {
                                            // Only the first element of "assets" is installed and
                                            // verified; any further assets in the manifest are
                                            // ignored.
                                            this.packageScope.member = this.manifest.RootElement.GetProperty("assets")[0];
                                            assetId = this.packageScope.member.GetProperty("id").GetString();
                                            // The manifest's kind string maps one to one onto the
                                            // content kind, and any unknown or differently cased
                                            // value stops the check with InvalidDataException.
                                            switch (this.packageScope.member.GetProperty("kind").GetString())
                                            {
                                                case "image":
                                                    kind = LocalAssetLibraryContentKind.Image;
                                                    break;
                                                case "model":
                                                    kind = LocalAssetLibraryContentKind.Model;
                                                    break;
                                                case "material":
                                                    kind = LocalAssetLibraryContentKind.Material;
                                                    break;
                                                case "video":
                                                    kind = LocalAssetLibraryContentKind.Video;
                                                    break;
                                                case "brush":
                                                    kind = LocalAssetLibraryContentKind.Brush;
                                                    break;
                                                case "font":
                                                    kind = LocalAssetLibraryContentKind.Font;
                                                    break;
                                                case "audio":
                                                    kind = LocalAssetLibraryContentKind.Audio;
                                                    break;
                                                default:
                                                    throw new InvalidDataException("The authored fixture kind is invalid.");
                                            }

                                            this.fileSetClient = new HttpClient(new FileSetHandler(packageBytes, string.Empty));
                                        }

                                        ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter fileSetAwaiter;
                                        try
                                        {
                                            if (currentState != 1)
                                            {
                                                InRefWebAssetStoreDelivery delivery = new InRefWebAssetStoreDelivery(
                                                    StoreOrigin, this.fileSetClient, Path.Combine(this.root, "authored-file-set"),
                                                    () => "fixture-token");
                                                // The catalog record takes the manifest's revision
                                                // so the delivery installs under the same revision
                                                // the authored package declares.
                                                InRefWebAssetStoreProvider.CatalogAssetRecord asset = FileSetAsset(assetId, kind) with
                                                {
                                                    Revision = this.packageScope.member.GetProperty("revision").GetInt32()
                                                };
                                                fileSetAwaiter = delivery.DownloadAndInstallAsync(asset, FileSetGrant(packageBytes, "authored-fixture.zip", false))
                                                    .ConfigureAwait(false).GetAwaiter();
                                                if (!fileSetAwaiter.IsCompleted)
                                                {
                                                    currentState = 1;
                                                    this.state = 1;
                                                    this.awaiter = fileSetAwaiter;
                                                    this.builder.AwaitUnsafeOnCompleted(ref fileSetAwaiter, ref this);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                fileSetAwaiter = this.awaiter;
                                                this.awaiter = default;
                                                currentState = -1;
                                                this.state = -1;
                                            }

                                            string installedPath = fileSetAwaiter.GetResult();
                                            // The manifest's files array has to contain exactly
                                            // one entry matching the predicate held on the scope
                                            // object; none or several makes Single throw.
                                            JsonElement file = this.manifest.RootElement.GetProperty("files").EnumerateArray().Single(this.packageScope.xjv);
                                            string installedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installedPath)));
                                            // The comparison ignores case because the manifest may
                                            // store the hash in lower case while ToHexString
                                            // returns upper case.
                                            Require(installedHash.Equals(file.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase),
                                                "The cross-language authored package changed its original bytes.");
                                            Console.WriteLine("PASS: authored customer ZIP installs through the desktop verified delivery contract: " + Path.GetFileName(this.packagePath));
                                        }
                                        finally
                                        {
                                            // Each nested finally tests currentState below zero,
                                            // so an early return for the await leaves the client,
                                            // manifest, stream and archive open until the resumed
                                            // call finishes.
                                            if (currentState < 0 && this.fileSetClient != null)
                                            {
                                                this.fileSetClient.Dispose();
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        if (currentState < 0 && this.manifest != null)
                                        {
                                            this.manifest.Dispose();
                                        }
                                    }
                                }
                                finally
                                {
                                    if (currentState < 0 && this.manifestStream != null)
                                    {
                                        this.manifestStream.Dispose();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (currentState < 0 && this.archive != null)
                            {
                                this.archive.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (currentState < 0 && this.packageStream != null)
                        {
                            this.packageStream.Dispose();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Reset runs on both failure and success so the struct drops its references and
                // its state becomes -2, which the fresh-start test above treats as not resumable.
                this.Reset();
                this.builder.SetException(exception);
                return;
            }

            this.Reset();
            this.builder.SetResult();
        }

        /// <summary>
        /// legacyClient, legacyDelivery, legacyAsset, legacyGrant and awaiter are not cleared here;
        /// only the fields of the authored path and the shared package fields are.
        /// </summary>
        private void Reset()
        {
            this.state = -2;
            this.packageScope = null;
            this.packagePath = null;
            this.packageStream = null;
            this.archive = null;
            this.manifestStream = null;
            this.manifest = null;
            this.fileSetClient = null;
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            this.builder.SetStateMachine(stateMachine);
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ArchiveScope
    {
        public ZipArchive archive;
    }
}
