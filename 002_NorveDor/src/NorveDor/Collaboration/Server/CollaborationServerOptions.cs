/*
 * Builds the collaboration server's settings in three layers: values from an optional JSON-style
 * configuration file, then environment variables, then command-line arguments, each later layer
 * replacing the earlier one. Parse first locates the config file so its directory can anchor
 * relative paths, then collects every setting into locals before validating. A self-test run
 * returns early with only limits and the authorization origin filled in. Otherwise the board id is
 * checked, then either managed-runtime or standalone secret rules are applied, optional
 * desktop-release and asset-store settings are validated, and numeric limits are clamped into
 * fixed ranges. BoardIdRules supplies the character rules used for board and runtime-instance ids.
 */
using System.Globalization;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

internal sealed class CollaborationServerOptions
{
    /// <summary>
    /// Defaults used when NORVEDOR_COLLAB_MAX_ENTITIES and NORVEDOR_COLLAB_MAX_DURABLE_RECEIPTS are
    /// unset or blank.
    /// </summary>
    public const int DefaultMaximumEntitiesPerBoard = 100_000;
    public const int DefaultMaximumDurableOperationReceiptsPerBoard = 250_000;
    /// <summary>
    /// Upper bounds for the clamps applied in Parse; a larger command-line value such as 5,000,000
    /// entities is silently reduced to 1,000,000 rather than rejected.
    /// </summary>
    private const int MaximumConfigurableEntitiesPerBoard = 1_000_000;
    private const int MaximumConfigurableDurableOperationReceiptsPerBoard = 2_000_000;

    /// <summary>
    /// These initializers only take effect where Parse leaves a property unassigned, which happens
    /// on the self-test path; the normal path sets every property explicitly.
    /// </summary>
    public string ConfigPath { get; init; } = string.Empty;
    public string DataPath { get; init; } = Path.Combine(AppContext.BaseDirectory, "collaboration-data");
    public string ListenUrl { get; init; } = "http://127.0.0.1:32190";
    public Uri? PublicEndpoint { get; init; }
    public Uri? AccountAuthorityOrigin { get; init; }
    public DesktopReleaseOptions? DesktopRelease { get; init; }
    public NetworkTestAssetStore? AssetStore { get; init; }
    public string BoardId { get; init; } = string.Empty;
    public string InviteToken { get; init; } = string.Empty;
    public string OwnerToken { get; init; } = string.Empty;
    public string ViewerInviteToken { get; init; } = string.Empty;
    public string ProClaim { get; init; } = string.Empty;
    public string AdminToken { get; init; } = string.Empty;
    public bool ManagedRuntime { get; init; }
    public string ManagedRuntimeInstanceId { get; init; } = string.Empty;
    /// <summary>
    /// Zero means unset; when ManagedRuntime is on, ValidateManagedRuntime requires a value above
    /// zero.
    /// </summary>
    public long ManagedWriterLeaseEpoch { get; init; }
    public string ManagedSigningDataPath { get; init; } = string.Empty;
    public string ManagedTicketIssuer { get; init; } = "norvedor-managed";
    public string ManagedConnectionAudience { get; init; } = "norvedor-room";
    public IReadOnlyList<string> ManagedAllowedOrigins { get; init; } = Array.Empty<string>();
    public bool ManagedAllowLoopbackWithoutOrigin { get; init; }
    public int MaximumWebSocketMessageBytes { get; init; } = CollaborationProtocol.DefaultMaximumWebSocketMessageBytes;
    /// <summary>
    /// 20 × 1024³ = 21,474,836,480 bytes; Parse keeps any configured value of at least 1.
    /// </summary>
    public long MaximumBlobBytes { get; init; } = 20L * 1024L * 1024L * 1024L;
    public int MaximumParticipantsPerBoard { get; init; } = 64;
    public int MaximumEntitiesPerBoard { get; init; } = DefaultMaximumEntitiesPerBoard;

    public int MaximumDurableOperationReceiptsPerBoard { get; init; } =
        DefaultMaximumDurableOperationReceiptsPerBoard;

    public int IdleSeconds { get; init; }
    public bool SelfTest { get; init; }
    public bool AuthorizationSelfTest { get; init; }

    /// <summary>
    /// Throws ArgumentException for missing option values, unknown options, a bad board id or
    /// failed secret rules; int.Parse and long.Parse can also throw FormatException or
    /// OverflowException for malformed numeric arguments.
    /// </summary>
    public static CollaborationServerOptions Parse(string[] args)
    {
        // The config file is found before anything else because its values form the lowest layer
        // and its directory becomes the base for relative paths taken from it.
        string? configPath = FindConfigPath(args);
        CollaborationServerConfigurationDocument? configuration = null;
        string baseDirectory = AppContext.BaseDirectory;
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            configPath = Path.GetFullPath(configPath);
            configuration = CollaborationServerConfiguration.Load(configPath);
            // GetDirectoryName returns null for a root path, so the application directory is the
            // fallback anchor in that case.
            baseDirectory = Path.GetDirectoryName(configPath) ?? AppContext.BaseDirectory;
        }

        // Blank config values stay empty here so later layers and the final defaulting can tell
        // that nothing was supplied.
        string dataPath = ResolveConfiguredPath(baseDirectory, configuration?.DataPath);
        string listenUrl = configuration?.ListenUrl ?? string.Empty;
        string publicEndpoint = configuration?.PublicEndpoint ?? string.Empty;
        string accountAuthorityOrigin = configuration?.AccountAuthorityOrigin ?? string.Empty;
        string boardId = configuration?.BoardId ?? string.Empty;
        string invite = configuration?.InviteToken ?? string.Empty;
        string ownerToken = configuration?.OwnerToken ?? string.Empty;
        string viewerInvite = configuration?.ViewerInviteToken ?? string.Empty;
        string proClaim = configuration?.ProClaim ?? string.Empty;
        string adminToken = configuration?.AdminToken ?? string.Empty;
        string? desktopVersion = configuration?.DesktopRelease?.Version;
        string? desktopMinimumVersion = configuration?.DesktopRelease?.MinimumOnlineVersion;
        string? desktopPackagePath = ResolveConfiguredPath(
            baseDirectory,
            configuration?.DesktopRelease?.PackagePath);
        string? desktopSha256 = configuration?.DesktopRelease?.Sha256;
        long? desktopSizeBytes = configuration?.DesktopRelease?.SizeBytes;
        // Tracks which directory the package path is relative to; it switches to the current
        // directory whenever the path comes from the environment or the command line.
        string desktopBaseDirectory = baseDirectory;
        string assetRootPath = ResolveConfiguredPath(baseDirectory, configuration?.AssetStore?.RootPath);
        string assetBaseDirectory = baseDirectory;
        // Any assetStore section in the config file turns the store on, even one without a root
        // path, which then fails the non-empty check further down.
        bool hasAssetStore = configuration?.AssetStore is not null;
        // An environment variable set to an empty string still replaces the config value, because
        // only a null result from GetEnvironmentVariable falls through to it.
        dataPath = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_DATA") ?? dataPath;
        listenUrl = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_LISTEN") ?? listenUrl;
        publicEndpoint = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_PUBLIC_ENDPOINT") ?? publicEndpoint;
        accountAuthorityOrigin =
            Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_ACCOUNT_AUTHORITY_ORIGIN") ??
            accountAuthorityOrigin;
        boardId = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_BOARD") ?? boardId;
        invite = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_INVITE") ?? invite;
        ownerToken = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_OWNER_TOKEN") ?? ownerToken;
        viewerInvite = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_VIEWER_INVITE") ?? viewerInvite;
        proClaim = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_PRO_CLAIM") ?? proClaim;
        adminToken = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_ADMIN_TOKEN") ?? adminToken;
        desktopVersion = Environment.GetEnvironmentVariable("NORVEDOR_DESKTOP_RELEASE_VERSION") ?? desktopVersion;
        desktopMinimumVersion =
            Environment.GetEnvironmentVariable("NORVEDOR_DESKTOP_RELEASE_MINIMUM_ONLINE_VERSION") ??
            desktopMinimumVersion;
        string? desktopPackageOverride =
            Environment.GetEnvironmentVariable("NORVEDOR_DESKTOP_RELEASE_PACKAGE");
        // Replacing the package path alone is not enough: the base directory must move with it, or
        // a relative path from the environment would be resolved against the config file's folder.
        if (desktopPackageOverride is not null)
        {
            desktopPackagePath = desktopPackageOverride;
            desktopBaseDirectory = Environment.CurrentDirectory;
        }
        desktopSha256 = Environment.GetEnvironmentVariable("NORVEDOR_DESKTOP_RELEASE_SHA256") ?? desktopSha256;
        // An unparsable size in the environment is ignored and the config value survives, unlike
        // --release-size-bytes, which throws on bad input.
        if (long.TryParse(
                Environment.GetEnvironmentVariable("NORVEDOR_DESKTOP_RELEASE_SIZE_BYTES"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long environmentSizeBytes))
        {
            desktopSizeBytes = environmentSizeBytes;
        }
        string? assetRootOverride = Environment.GetEnvironmentVariable("NORVEDOR_ASSET_STORE_ROOT");
        // Setting the environment root enables the asset store even when the config file had no
        // assetStore section.
        if (assetRootOverride is not null)
        {
            assetRootPath = assetRootOverride;
            assetBaseDirectory = Environment.CurrentDirectory;
            hasAssetStore = true;
        }

        // Only the text "true" in any letter case enables managed mode here; values like "1" or
        // "yes" leave it off, and the command-line flag can turn it on but never off.
        bool managedRuntime = string.Equals(Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_MANAGED_RUNTIME"), "true", StringComparison.OrdinalIgnoreCase);
        string managedRuntimeInstanceId = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_RUNTIME_INSTANCE") ?? string.Empty;
        string managedSigningDataPath = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_MANAGED_SIGNING_DATA") ?? string.Empty;
        string managedTicketIssuer = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_TICKET_ISSUER") ?? "norvedor-managed";
        string managedConnectionAudience = Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_CONNECTION_AUDIENCE") ?? "norvedor-room";
        // A missing or unparsable epoch becomes 0, which ValidateManagedRuntime rejects if managed
        // mode ends up enabled.
        long managedLeaseEpoch = long.TryParse(Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_WRITER_LEASE_EPOCH"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long environmentLeaseEpoch) ? environmentLeaseEpoch : 0;
        // Origins are separated by semicolons with blanks dropped and whitespace trimmed, so "a;
        // ;b " yields two entries, "a" and "b"; --managed-allowed-origin values are appended to
        // this list rather than replacing it.
        List<string> managedOrigins = (Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_ALLOWED_ORIGINS") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        bool managedAllowLoopbackWithoutOrigin = string.Equals(Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_ALLOW_LOOPBACK_NO_ORIGIN"), "true", StringComparison.OrdinalIgnoreCase);
        // 256 KiB = 262144 bytes. The value is clamped into 4 KiB..4 MiB when the options are
        // built.
        int maximumMessageBytes = CollaborationProtocol.DefaultMaximumWebSocketMessageBytes;
        long maximumBlobBytes = 20L * 1024 * 1024 * 1024;
        int maximumParticipants = 64;
        // Unlike --max-entities, a zero or negative environment value throws here instead of being
        // clamped to 1 later.
        int maximumEntitiesPerBoard = ParsePositiveEnvironmentInteger(
            "NORVEDOR_COLLAB_MAX_ENTITIES",
            DefaultMaximumEntitiesPerBoard);
        int maximumDurableReceiptsPerBoard = ParsePositiveEnvironmentInteger(
            "NORVEDOR_COLLAB_MAX_DURABLE_RECEIPTS",
            DefaultMaximumDurableOperationReceiptsPerBoard);
        // This parse uses the current culture and falls back to 0 on bad input; negative values
        // are raised to 0 when the options are built.
        int idleSeconds = int.TryParse(Environment.GetEnvironmentVariable("NORVEDOR_COLLAB_IDLE_SECONDS"), out int environmentIdleSeconds) ? environmentIdleSeconds : 0;
        bool selfTest = false;
        bool authorizationSelfTest = false;

        // Command-line arguments are read last, so they override both the config file and the
        // environment.
        for (int index = 0; index < args.Length; index++)
        {
            string argument = args[index];
            // Value-less switches are recognised first; any other argument is assumed to take the
            // next argument as its value.
            if (string.Equals(argument, "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                selfTest = true;
                continue;
            }

            if (string.Equals(argument, "--authorization-self-test", StringComparison.OrdinalIgnoreCase))
            {
                authorizationSelfTest = true;
                continue;
            }

            if (string.Equals(argument, "--managed-runtime", StringComparison.OrdinalIgnoreCase))
            {
                managedRuntime = true;
                continue;
            }

            if (string.Equals(argument, "--managed-allow-loopback-no-origin", StringComparison.OrdinalIgnoreCase))
            {
                managedAllowLoopbackWithoutOrigin = true;
                continue;
            }

            // The missing-value check runs before the name is looked up, so an unknown option at
            // the end of the list reports a missing value rather than an unknown option.
            if (index + 1 >= args.Length)
            {
                throw new ArgumentException($"Missing value after '{argument}'.");
            }

            // The next argument is consumed as a value no matter what it looks like, so "--board
            // --self-test" sets the board id to "--self-test" and does not enable self-test.
            string value = args[++index];
            // The config path was already taken by FindConfigPath; its value is skipped here so it
            // doesn't reach the unknown-option default.
            if (string.Equals(argument, "--config", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Lowercasing the argument makes option names case-insensitive, matching the
            // OrdinalIgnoreCase checks above.
            switch (argument.ToLowerInvariant())
            {
                case "--data": dataPath = value; break;
                case "--listen": listenUrl = value; break;
                case "--public-endpoint": publicEndpoint = value; break;
                case "--account-authority-origin": accountAuthorityOrigin = value; break;
                case "--board": boardId = value; break;
                case "--invite": invite = value; break;
                case "--owner-token": ownerToken = value; break;
                case "--viewer-invite": viewerInvite = value; break;
                case "--pro-claim": proClaim = value; break;
                case "--admin-token": adminToken = value; break;
                // As with the environment override, a package path given here is resolved against
                // the current directory, not the config file's folder.
                case "--release-package":
                    desktopPackagePath = value;
                    desktopBaseDirectory = Environment.CurrentDirectory;
                    break;
                case "--release-sha256": desktopSha256 = value; break;
                case "--release-size-bytes":
                    desktopSizeBytes = long.Parse(
                        value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture);
                    break;
                case "--version": desktopVersion = value; break;
                case "--minimum-online-version": desktopMinimumVersion = value; break;
                case "--asset-root":
                    assetRootPath = value;
                    assetBaseDirectory = Environment.CurrentDirectory;
                    hasAssetStore = true;
                    break;
                case "--managed-runtime-instance": managedRuntimeInstanceId = value; break;
                case "--managed-writer-lease-epoch": managedLeaseEpoch = long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                case "--managed-signing-data": managedSigningDataPath = value; break;
                case "--managed-ticket-issuer": managedTicketIssuer = value; break;
                case "--managed-connection-audience": managedConnectionAudience = value; break;
                // Appends, so repeating the option adds several allowed origins on top of any from
                // NORVEDOR_COLLAB_ALLOWED_ORIGINS.
                case "--managed-allowed-origin": managedOrigins.Add(value); break;
                case "--max-message-bytes": maximumMessageBytes = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                case "--max-blob-bytes": maximumBlobBytes = long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                case "--max-participants": maximumParticipants = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                // Zero or negative values are accepted here and clamped up to 1 when the options
                // are built.
                case "--max-entities": maximumEntitiesPerBoard = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                case "--max-durable-receipts":
                    maximumDurableReceiptsPerBoard = int.Parse(
                        value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture);
                    break;
                case "--idle-seconds": idleSeconds = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException($"Unknown server option '{argument}'.");
            }
        }

        // Parsed before the self-test branch so both result paths carry it, and so its presence
        // can relax the Pro claim requirement during standalone validation.
        Uri? accountAuthorityOriginUri =
            CollaborationServerConfiguration.ParseAccountAuthorityOrigin(accountAuthorityOrigin);

        // The declarative authorization smoke only verifies parser and authorization-document behaviour.
        // Actual hosting paths validate their required runtime secrets below before accepting a bind.
        if (selfTest || authorizationSelfTest)
        {
            // Board id, secrets, managed settings, release and asset store are all left at their
            // property defaults on this path, so callers must not rely on them during a self-test.
            return new CollaborationServerOptions
            {
                ConfigPath = configPath ?? string.Empty,
                AccountAuthorityOrigin = accountAuthorityOriginUri,
                SelfTest = selfTest,
                AuthorizationSelfTest = authorizationSelfTest,
                MaximumWebSocketMessageBytes = Math.Clamp(maximumMessageBytes, 4 * 1024, 4 * 1024 * 1024),
                MaximumBlobBytes = Math.Max(1, maximumBlobBytes),
                MaximumParticipantsPerBoard = Math.Clamp(maximumParticipants, 1, 1024),
                MaximumEntitiesPerBoard = Math.Clamp(maximumEntitiesPerBoard, 1, MaximumConfigurableEntitiesPerBoard),
                MaximumDurableOperationReceiptsPerBoard = Math.Clamp(
                    maximumDurableReceiptsPerBoard,
                    1,
                    MaximumConfigurableDurableOperationReceiptsPerBoard),
                IdleSeconds = Math.Max(0, idleSeconds)
            };
        }

        // The board id is mandatory for real hosting and has to pass BoardIdRules.IsValid, for
        // example "team_a-1" passes while "team a" fails because of the space.
        if (string.IsNullOrWhiteSpace(boardId) || !BoardIdRules.IsValid(boardId))
        {
            throw new ArgumentException("A safe board id is required. Use --board <letters-digits-hyphen-underscore>.");
        }

        // Managed and standalone modes are exclusive: managed mode skips the invite, owner,
        // viewer, Pro and admin checks entirely.
        if (managedRuntime)
        {
            // Passed by reference because validation rewrites the signing-data directory to an
            // absolute path, and that rewritten value is what the options end up storing.
            ValidateManagedRuntime(managedRuntimeInstanceId, managedLeaseEpoch, ref managedSigningDataPath, managedTicketIssuer, managedConnectionAudience, managedOrigins, managedAllowLoopbackWithoutOrigin);
        }
        else
        {
            ValidateStandaloneSecrets(
                invite,
                ownerToken,
                viewerInvite,
                proClaim,
                adminToken,
                accountAuthorityOriginUri is not null);
        }

        DesktopReleaseOptions? desktopRelease = null;
        // Any single release field, even just a size, triggers full validation of the release
        // settings as a group.
        if (HasDesktopReleaseValue(
                desktopVersion,
                desktopMinimumVersion,
                desktopPackagePath,
                desktopSha256,
                desktopSizeBytes))
        {
            desktopRelease = DesktopReleaseOptions.Validate(
                desktopVersion,
                desktopMinimumVersion,
                desktopPackagePath,
                desktopSha256,
                desktopSizeBytes,
                desktopBaseDirectory);
        }

        NetworkTestAssetStore? assetStore = null;
        if (hasAssetStore)
        {
            // Catches an enabled store with a blank root, such as an empty
            // NORVEDOR_ASSET_STORE_ROOT or a config section without rootPath.
            if (string.IsNullOrWhiteSpace(assetRootPath))
            {
                throw new ArgumentException("assetStore.rootPath must be a non-empty directory path.");
            }

            assetStore = NetworkTestAssetStore.Load(
                CollaborationServerConfiguration.ResolvePath(assetBaseDirectory, assetRootPath));
        }

        return new CollaborationServerOptions
        {
            ConfigPath = configPath ?? string.Empty,
            DataPath = Path.GetFullPath(string.IsNullOrWhiteSpace(dataPath)
                ? Path.Combine(AppContext.BaseDirectory, "collaboration-data")
                : dataPath),
            ListenUrl = string.IsNullOrWhiteSpace(listenUrl) ? "http://127.0.0.1:32190" : listenUrl,
            PublicEndpoint = CollaborationServerConfiguration.ParsePublicEndpoint(publicEndpoint),
            AccountAuthorityOrigin = accountAuthorityOriginUri,
            DesktopRelease = desktopRelease,
            AssetStore = assetStore,
            BoardId = boardId,
            InviteToken = invite,
            OwnerToken = ownerToken,
            ViewerInviteToken = viewerInvite,
            ProClaim = proClaim,
            AdminToken = adminToken,
            ManagedRuntime = managedRuntime,
            ManagedRuntimeInstanceId = managedRuntimeInstanceId,
            ManagedWriterLeaseEpoch = managedLeaseEpoch,
            ManagedSigningDataPath = managedSigningDataPath,
            ManagedTicketIssuer = managedTicketIssuer,
            ManagedConnectionAudience = managedConnectionAudience,
            ManagedAllowedOrigins = managedOrigins.ToArray(),
            ManagedAllowLoopbackWithoutOrigin = managedAllowLoopbackWithoutOrigin,
            MaximumWebSocketMessageBytes = Math.Clamp(maximumMessageBytes, 4 * 1024, 4 * 1024 * 1024),
            MaximumBlobBytes = Math.Max(1, maximumBlobBytes),
            MaximumParticipantsPerBoard = Math.Clamp(maximumParticipants, 1, 1024),
            MaximumEntitiesPerBoard = Math.Clamp(maximumEntitiesPerBoard, 1, MaximumConfigurableEntitiesPerBoard),
            MaximumDurableOperationReceiptsPerBoard = Math.Clamp(
                maximumDurableReceiptsPerBoard,
                1,
                MaximumConfigurableDurableOperationReceiptsPerBoard),
            IdleSeconds = Math.Max(0, idleSeconds)
        };
    }

    /// <summary>
    /// Scans every argument for --config in any letter case, rejecting a trailing --config with no
    /// value and a second occurrence; returns null when it is absent.
    /// </summary>
    private static string? FindConfigPath(string[] args)
    {
        string? result = null;
        for (int index = 0; index < args.Length; index++)
        {
            if (!string.Equals(args[index], "--config", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (index + 1 >= args.Length)
            {
                throw new ArgumentException("Missing value after '--config'.");
            }

            if (result is not null)
            {
                throw new ArgumentException("The --config option may be specified only once.");
            }

            // Skipping the value keeps a path that happens to read "--config" from being counted
            // as a second occurrence.
            result = args[++index];
        }

        return result;
    }

    /// <summary>
    /// Blank or missing values become an empty string rather than being resolved, so an absent
    /// setting stays recognisably absent.
    /// </summary>
    private static string ResolveConfiguredPath(string basePath, string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : CollaborationServerConfiguration.ResolvePath(basePath, value);
    }

    /// <summary>
    /// True when at least one release setting is present; whitespace-only strings count as absent,
    /// while any size value counts, including zero.
    /// </summary>
    private static bool HasDesktopReleaseValue(
        string? version,
        string? minimumVersion,
        string? packagePath,
        string? sha256,
        long? sizeBytes)
    {
        return !string.IsNullOrWhiteSpace(version) ||
            !string.IsNullOrWhiteSpace(minimumVersion) ||
            !string.IsNullOrWhiteSpace(packagePath) ||
            !string.IsNullOrWhiteSpace(sha256) ||
            sizeBytes.HasValue;
    }

    /// <summary>
    /// Standalone hosting relies on shared secrets, each at least 16 characters, for example a
    /// 15-character invite is rejected. The editor invite is always required; owner and viewer
    /// tokens are optional.
    /// </summary>
    private static void ValidateStandaloneSecrets(
        string invite,
        string ownerToken,
        string viewerInvite,
        string proClaim,
        string adminToken,
        bool hasAccountAuthority)
    {
        if (string.IsNullOrWhiteSpace(invite) || invite.Length < 16)
        {
            throw new ArgumentException("An editor invite token of at least 16 characters is required. Use --invite or NORVEDOR_COLLAB_INVITE.");
        }

        if (!string.IsNullOrEmpty(ownerToken) && ownerToken.Length < 16)
        {
            throw new ArgumentException("The optional owner token must contain at least 16 characters.");
        }

        if (!string.IsNullOrEmpty(viewerInvite) && viewerInvite.Length < 16)
        {
            throw new ArgumentException("The optional viewer invite token must contain at least 16 characters.");
        }

        // The Pro claim secret becomes optional once an account authority origin is configured;
        // without one it is required.
        if (!hasAccountAuthority &&
            (string.IsNullOrWhiteSpace(proClaim) || proClaim.Length < 16))
        {
            throw new ArgumentException("A Pro claim secret of at least 16 characters is required. Use --pro-claim or NORVEDOR_COLLAB_PRO_CLAIM.");
        }

        // The admin token is optional, but if given it needs 32 to 512 characters with no control
        // characters.
        if (!string.IsNullOrEmpty(adminToken))
        {
            if (adminToken.Length < 32 ||
                adminToken.Length > 512 ||
                adminToken.Any(char.IsControl))
            {
                throw new ArgumentException(
                    "NORVEDOR_COLLAB_ADMIN_TOKEN must contain 32 to 512 non-control characters.");
            }

            // Empty secrets are left out of the comparison, and the match is exact and
            // case-sensitive, so an admin token that differs only in letter case is accepted.
            if (new[] { invite, ownerToken, viewerInvite, proClaim }
                .Where(value => !string.IsNullOrEmpty(value))
                .Any(value => string.Equals(value, adminToken, StringComparison.Ordinal)))
            {
                throw new ArgumentException(
                    "The hosted administration token must be distinct from all invitation and entitlement secrets.");
            }
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure. The instance id must satisfy
    /// IsSafeEntityPart, the epoch must be positive, and the issuer and audience must be non-blank,
    /// at most 128 characters and free of control characters.
    /// </summary>
    private static void ValidateManagedRuntime(string runtimeInstance, long leaseEpoch, ref string signingData, string ticketIssuer, string connectionAudience, IReadOnlyCollection<string> origins, bool allowLoopbackWithoutOrigin)
    {
        if (!BoardIdRules.IsSafeEntityPart(runtimeInstance)) throw new ArgumentException("A safe managed runtime instance id is required.");
        if (leaseEpoch <= 0) throw new ArgumentException("A positive managed writer lease epoch is required.");
        if (string.IsNullOrWhiteSpace(signingData)) throw new ArgumentException("The existing managed signing-key data directory is required.");
        if (string.IsNullOrWhiteSpace(ticketIssuer) || ticketIssuer.Length > 128 || ticketIssuer.Any(char.IsControl) || string.IsNullOrWhiteSpace(connectionAudience) || connectionAudience.Length > 128 || connectionAudience.Any(char.IsControl)) throw new ArgumentException("Managed ticket issuer and audience must be configured safely.");
        // Normalised before the file check so the check and the stored setting use the same
        // absolute directory.
        signingData = Path.GetFullPath(signingData);
        // Startup stops unless the signing-key file already exists in the directory; nothing here
        // creates it.
        if (!File.Exists(Path.Combine(signingData, "managed-signing-key-v1.json"))) throw new ArgumentException("The managed signing key is not configured; runtime startup fails closed.");
        // An empty origin list is allowed only together with the loopback no-Origin switch.
        if (origins.Count == 0 && !allowLoopbackWithoutOrigin) throw new ArgumentException("At least one exact managed Origin is required unless explicit loopback no-Origin mode is enabled.");
    }

    /// <summary>
    /// An unset or blank variable gives the default; anything else must parse as an integer above
    /// zero, so "0", "-5" or "abc" all throw with the variable's name in the message.
    /// </summary>
    private static int ParsePositiveEnvironmentInteger(string name, int defaultValue)
    {
        string? rawValue = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return defaultValue;
        }

        if (!int.TryParse(
                rawValue,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int parsedValue) || parsedValue <= 0)
        {
            throw new ArgumentException($"{name} must be a positive integer.");
        }

        return parsedValue;
    }
}

/// <summary>
/// Character rules for identifiers: ASCII letters and digits only, so accented letters or other
/// non-ASCII digits fail.
/// </summary>
internal static class BoardIdRules
{
    /// <summary>
    /// Accepts 1 to 128 characters drawn from ASCII letters, digits, hyphen and underscore.
    /// </summary>
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
        {
            return false;
        }

        foreach (char c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Looser than IsValid: up to 160 characters and also allows ':' and '.', so "runtime-1.a:2"
    /// passes here but would fail as a board id.
    /// </summary>
    public static bool IsSafeEntityPart(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 160) return false;
        foreach (char c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not ':' and not '.') return false;
        }

        return true;
    }
}
