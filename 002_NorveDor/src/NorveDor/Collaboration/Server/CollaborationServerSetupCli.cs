/*
 * Sets up a collaboration server from command-line options. It parses flag/value pairs and merges
 * them over any existing configuration document. It fills in missing secrets and a board id, can
 * record a desktop release package with its hash and size, writes the document atomically, and
 * builds an editor join link. Init runs this full merge through Initialize, while invite only
 * loads an existing configuration and rebuilds the link. The link's endpoint comes from an
 * explicit public endpoint or from the first listen URL, with a wildcard host replaced by a LAN
 * IPv4 address. Path checks run before any write and reject a configuration, invitation file or
 * release package that resolves to the same path as another.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace NorveDor.Collaboration.Server;

internal static class CollaborationServerSetupCli
{
    /// <summary>
    /// Used only when neither the option nor the stored configuration has a listen URL. The
    /// wildcard host means invitations must substitute a LAN address found by ResolveLanAddress.
    /// </summary>
    private const string DefaultListenUrl = "http://0.0.0.0:32190";

    /// <summary>Creates or preserves secrets and prints a LAN-editor invitation.</summary>
    public static Task<int> RunInitAsync(string[] args)
    {
        // Unlike invite, init accepts the release and server options. Initialize writes the
        // configuration, and the invitation file if requested, before anything is printed, so a
        // failure exits through an exception with no output.
        var result = Initialize(SetupArguments.Parse(args, allowReleaseOptions: true));
        Console.WriteLine("NORVEDOR_COLLAB_CONFIG " + result.ConfigPath);
        Console.WriteLine("NORVEDOR_COLLAB_INVITE " + result.Invitation);
        return Task.FromResult(0);
    }

    /// <summary>Prints an editor invitation from an already initialized configuration.</summary>
    public static Task<int> RunInviteAsync(string[] args)
    {
        var options = SetupArguments.Parse(args, allowReleaseOptions: false);
        // Only the configuration and invitation paths are compared here, because invite never
        // reads or writes a release package.
        EnsureDistinctPaths(options.ConfigPath, options.InviteOutput, packagePath: null);
        if (!File.Exists(options.ConfigPath))
        {
            throw new FileNotFoundException(
                "The collaboration server configuration file was not found.",
                options.ConfigPath);
        }

        var configuration = CollaborationServerConfiguration.Load(options.ConfigPath);
        // An endpoint given on the command line applies to this link only and is not saved to the
        // configuration.
        var publicEndpoint = options.PublicEndpoint ?? configuration.PublicEndpoint;
        // Throws on an invalid stored board id or editor token, so a hand-edited configuration
        // fails here instead of producing a broken link.
        var invitation = CreateEditorInvitation(configuration, publicEndpoint);
        if (!string.IsNullOrWhiteSpace(options.InviteOutput))
        {
            CollaborationServerConfiguration.WriteTextAtomic(
                options.InviteOutput,
                invitation + Environment.NewLine);
        }

        Console.WriteLine("NORVEDOR_COLLAB_INVITE " + invitation);
        return Task.FromResult(0);
    }

    /// <summary>Creates/updates configuration and secrets without starting the host.</summary>
    internal static SetupResult Initialize(SetupArguments options)
    {
        // Normalized again because SetupArguments can be constructed without Parse. The full path
        // is the base directory for the relative data, asset and stored package paths.
        var configPath = Path.GetFullPath(options.ConfigPath);
        // This first check sees only the --release-package argument. A package path taken from the
        // stored release is checked again after BuildReleaseConfiguration.
        EnsureDistinctPaths(configPath, options.InviteOutput, options.ReleasePackage);
        var configDirectory = Path.GetDirectoryName(configPath)
            ?? throw new ArgumentException("The configuration path has no parent directory.");
        // An existing file is updated in place, so rerunning init keeps earlier tokens and the
        // board id. A missing file starts from an empty document.
        var configuration = File.Exists(configPath)
            ? CollaborationServerConfiguration.Load(configPath)
            : new CollaborationServerConfigurationDocument();

        // Precedence is option, then stored value, then default. Blank or whitespace values count
        // as missing because FirstNonEmpty skips them.
        configuration.ListenUrl = FirstNonEmpty(
            options.ListenUrl,
            configuration.ListenUrl,
            DefaultListenUrl);
        // Normalized to the parser's absolute form. When parsing yields null, the stored endpoint
        // becomes null and invitations fall back to the listen URL.
        configuration.PublicEndpoint = NormalizeOptionalPublicEndpoint(
            options.PublicEndpoint ?? configuration.PublicEndpoint);
        configuration.AccountAuthorityOrigin = NormalizeOptionalAccountAuthorityOrigin(
            options.AccountAuthorityOrigin ?? configuration.AccountAuthorityOrigin);
        // A relative data path is resolved with the configuration file's directory as its base,
        // not the working directory.
        configuration.DataPath = CollaborationServerConfiguration.ResolvePath(
            configDirectory,
            FirstNonEmpty(options.DataPath, configuration.DataPath, "data"));
        configuration.AssetStore = BuildAssetStoreConfiguration(
            configuration.AssetStore,
            options.AssetRoot,
            configDirectory);
        // Loading the store here makes init fail before anything is written when the configured
        // asset root cannot be loaded.
        if (configuration.AssetStore != null)
        {
            NetworkTestAssetStore.Load(configuration.AssetStore.RootPath
                ?? throw new InvalidDataException("assetStore.rootPath is required."));
        }
        // A board id is generated only when none is stored. A stored one is kept and must still
        // pass BoardIdRules, otherwise setup stops.
        configuration.BoardId = FirstNonEmpty(configuration.BoardId, GenerateBoardId());
        if (!BoardIdRules.IsValid(configuration.BoardId))
        {
            throw new ArgumentException(
                "The existing boardId is not safe and cannot be upgraded automatically.");
        }

        // Holds every secret added so far, so each newly generated value differs from all values
        // added before it. The comparison is ordinal, so values differing only in case are
        // distinct.
        var distinctSecrets = new HashSet<string>(StringComparer.Ordinal);
        // 32 random bytes give 64 lowercase hex characters, well above the 16-character minimum
        // that ValidateSecrets enforces.
        configuration.InviteToken = PreserveOrGenerate(configuration.InviteToken, distinctSecrets, 32);
        configuration.OwnerToken = PreserveOrGenerate(configuration.OwnerToken, distinctSecrets, 32);
        configuration.ViewerInviteToken = PreserveOrGenerate(
            configuration.ViewerInviteToken,
            distinctSecrets,
            32);
        // A fixed claim is used when none is stored. It is added to the set afterwards, so the
        // admin token generated next cannot equal it.
        configuration.ProClaim = FirstNonEmpty(
            configuration.ProClaim,
            "inref-local-pro-development-claim-v1");
        distinctSecrets.Add(configuration.ProClaim);
        // Generated last so it differs from the three tokens and the claim. 64 hex characters
        // falls inside the 32 to 512 range checked later.
        configuration.AdminToken = PreserveOrGenerate(configuration.AdminToken, distinctSecrets, 32);
        // Preserved values skip generation, so a stored token that is too short or duplicated is
        // rejected here, before the file is written.
        ValidateSecrets(configuration);

        configuration.DesktopRelease = BuildReleaseConfiguration(
            configuration.DesktopRelease,
            options,
            configDirectory);
        // This second check uses the resolved package path, which may come from the stored release
        // rather than the option.
        EnsureDistinctPaths(configPath, options.InviteOutput, configuration.DesktopRelease?.PackagePath);

        if (configuration.DesktopRelease != null)
        {
            // Also covers release data carried over unchanged from an existing file, since
            // BuildReleaseConfiguration returns that block as is when no release option is given.
            DesktopReleaseOptions.Validate(
                configuration.DesktopRelease.Version,
                configuration.DesktopRelease.MinimumOnlineVersion,
                configuration.DesktopRelease.PackagePath,
                configuration.DesktopRelease.Sha256,
                configuration.DesktopRelease.SizeBytes,
                configDirectory);
        }

        // Built before the write, so an unusable endpoint or missing LAN address aborts init
        // without saving the configuration.
        var invitation = CreateEditorInvitation(configuration, configuration.PublicEndpoint);
        // The configuration is written before the invitation file. A failure writing the
        // invitation leaves the updated configuration in place.
        CollaborationServerConfiguration.WriteAtomic(configPath, configuration);
        if (!string.IsNullOrWhiteSpace(options.InviteOutput))
        {
            CollaborationServerConfiguration.WriteTextAtomic(
                options.InviteOutput,
                invitation + Environment.NewLine);
        }

        return new SetupResult(configPath, invitation, configuration);
    }

    /// <summary>Creates the invitation from an explicit or configured reachable endpoint.</summary>
    internal static string CreateEditorInvitation(
        CollaborationServerConfigurationDocument configuration,
        string? publicEndpointOverride)
    {
        // These checks repeat because invite reaches this method with a loaded configuration that
        // Initialize has not validated.
        if (!BoardIdRules.IsValid(configuration.BoardId))
        {
            throw new InvalidDataException("The configuration does not contain a valid boardId.");
        }

        if (string.IsNullOrWhiteSpace(configuration.InviteToken) ||
            configuration.InviteToken.Length < 16)
        {
            throw new InvalidDataException(
                "The configuration does not contain a valid editor invitation token.");
        }

        // The override is tried first. When it parses to null, the endpoint is derived from the
        // listen URL.
        var endpoint = CollaborationServerConfiguration.ParsePublicEndpoint(
                publicEndpointOverride)
            ?? ResolveReachableEndpoint(configuration.ListenUrl);

        return "inref://join?endpoint=" + Uri.EscapeDataString(endpoint.AbsoluteUri)
            + "&board=" + Uri.EscapeDataString(configuration.BoardId)
            + "&token=" + Uri.EscapeDataString(configuration.InviteToken);
    }

    /// <summary>
    /// With no release option, the existing block is returned and only its package path is
    /// resolved. Otherwise a new block is built, with hash and size read from the package file on
    /// disk.
    /// </summary>
    private static DesktopReleaseConfigurationDocument? BuildReleaseConfiguration(
        DesktopReleaseConfigurationDocument? existing,
        SetupArguments options,
        string configDirectory)
    {
        // Any one of the three options triggers a rebuild. For example, only --version 1.2.0
        // reuses the stored package path and minimum version.
        var requestsRelease = !string.IsNullOrWhiteSpace(options.ReleasePackage) ||
            !string.IsNullOrWhiteSpace(options.Version) ||
            !string.IsNullOrWhiteSpace(options.MinimumOnlineVersion);
        if (!requestsRelease)
        {
            if (existing?.PackagePath != null)
            {
                existing.PackagePath = CollaborationServerConfiguration.ResolvePath(
                    configDirectory,
                    existing.PackagePath);
            }

            return existing;
        }

        // Without a stored release there is no package path to fall back on.
        if (existing == null && string.IsNullOrWhiteSpace(options.ReleasePackage))
        {
            throw new ArgumentException(
                "--release-package is required when creating desktopRelease metadata.");
        }

        // A package named on the command line is relative to the working directory. A stored one
        // is relative to the configuration's directory.
        var packageBase = string.IsNullOrWhiteSpace(options.ReleasePackage)
            ? configDirectory
            : Environment.CurrentDirectory;
        var packagePath = CollaborationServerConfiguration.ResolvePath(
            packageBase,
            FirstNonEmpty(options.ReleasePackage, existing?.PackagePath));
        if (!File.Exists(packagePath))
        {
            throw new FileNotFoundException(
                "The desktop release package was not found.",
                packagePath);
        }

        // Without --version the stored version is kept, so new package bytes under the old version
        // hit the immutability check below.
        var version = FirstNonEmpty(options.Version, existing?.Version);
        if (!DesktopReleaseOptions.IsSemanticVersion(version))
        {
            throw new ArgumentException(
                "--version must be a valid semantic version when configuring a release package.");
        }

        // Falls back to the release version itself. For example, version 2.1.0 with no stored
        // minimum yields minimum 2.1.0.
        var minimumOnlineVersion = FirstNonEmpty(
            options.MinimumOnlineVersion,
            existing?.MinimumOnlineVersion,
            version);
        var packageInfo = new FileInfo(packagePath);
        // Hash and size are recomputed on every rebuild, so the stored values describe the file as
        // it is at setup time.
        var sha256 = CollaborationServerConfiguration.ComputeSha256(packagePath);
        // The same version with a different recorded hash is refused. Case is ignored, so upper-
        // and lowercase hex digests of the same bytes compare equal.
        if (existing != null &&
            string.Equals(existing.Version, version, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(existing.Sha256) &&
            !string.Equals(existing.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Desktop release version '{version}' is immutable. Increment the version before publishing different package bytes.");
        }

        return new DesktopReleaseConfigurationDocument
        {
            Version = version,
            MinimumOnlineVersion = minimumOnlineVersion,
            PackagePath = packagePath,
            Sha256 = sha256,
            SizeBytes = packageInfo.Length,
        };
    }

    /// <summary>
    /// Returns null when no store is stored or requested. An --asset-root option replaces any
    /// stored block and resolves against the working directory, while a stored root resolves
    /// against the configuration's directory.
    /// </summary>
    private static AssetStoreConfigurationDocument? BuildAssetStoreConfiguration(
        AssetStoreConfigurationDocument? existing,
        string? assetRoot,
        string configDirectory)
    {
        if (string.IsNullOrWhiteSpace(assetRoot))
        {
            if (existing == null) return null;
            if (string.IsNullOrWhiteSpace(existing.RootPath))
            {
                throw new InvalidDataException("assetStore.rootPath is required.");
            }

            existing.RootPath = CollaborationServerConfiguration.ResolvePath(
                configDirectory,
                existing.RootPath);
            return existing;
        }

        return new AssetStoreConfigurationDocument
        {
            RootPath = CollaborationServerConfiguration.ResolvePath(
                Environment.CurrentDirectory,
                assetRoot)
        };
    }

    private static Uri ResolveReachableEndpoint(string? listenUrl)
    {
        var firstUrl = (listenUrl ?? string.Empty)
            .Split(
                ';',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(firstUrl) ||
            !Uri.TryCreate(firstUrl, UriKind.Absolute, out var listen) ||
            listen.Scheme is not ("http" or "https"))
        {
            throw new InvalidDataException(
                "A valid listenUrl is required to create a LAN invitation when publicEndpoint is not configured.");
        }

        var host = listen.Host;
        // A loopback listener cannot be reached from another machine, so no invitation is produced
        // from it.
        if (IsLoopbackHost(host))
        {
            throw new InvalidDataException(
                "listenUrl is loopback-only. Configure publicEndpoint or bind to a LAN/wildcard address before creating an invitation.");
        }

        if (IsWildcardHost(host))
        {
            // A wildcard bind has no single address to hand out, so a concrete LAN IPv4 address is
            // substituted. UriBuilder keeps the scheme, port and path.
            host = ResolveLanAddress().ToString();
        }

        var builder = new UriBuilder(listen)
        {
            Host = host
        };

        // Routed through ParsePublicEndpoint, so derived and configured endpoints are normalized
        // the same way.
        return CollaborationServerConfiguration.ParsePublicEndpoint(builder.Uri.AbsoluteUri)
            ?? throw new InvalidDataException("The resolved collaboration endpoint is invalid.");
    }

    private static IPAddress ResolveLanAddress()
    {
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter =>
                adapter.OperationalStatus == OperationalStatus.Up &&
                adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .Where(address =>
                address.AddressFamily == AddressFamily.InterNetwork &&
                !IPAddress.IsLoopback(address) &&
                !address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .OrderByDescending(IsPrivateIpv4)
            .ThenBy(address => address.ToString(), StringComparer.Ordinal)
            .ToArray();

        return candidates.FirstOrDefault()
            ?? throw new InvalidOperationException("No active LAN IPv4 address was found for the invitation.");
    }

    private static bool IsPrivateIpv4(IPAddress address)
    {
        // Callers pass only IPv4 addresses, so there are four bytes. The tests match 10/8,
        // 192.168/16, and 172.16/12, where the second byte is 16 through 31.
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10
            || (bytes[0] == 192 && bytes[1] == 168)
            || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }

    private static bool IsLoopbackHost(string host)
    {
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
    }

    private static bool IsWildcardHost(string host)
    {
        return host is "0.0.0.0" or "::" or "[::]" or "*" or "+";
    }

    private static string PreserveOrGenerate(
        string? existing,
        ISet<string> secrets,
        int randomBytes)
    {
        // A non-blank stored value is kept and recorded, so values generated later avoid it.
        if (!string.IsNullOrWhiteSpace(existing))
        {
            secrets.Add(existing);
            return existing;
        }

        string value;
        do
        {
            value = Convert.ToHexString(RandomNumberGenerator.GetBytes(randomBytes))
                .ToLowerInvariant();
        } while (!secrets.Add(value));

        return value;
    }

    private static string GenerateBoardId()
    {
        // 12 random bytes give 24 lowercase hex characters after the "board-" prefix.
        return "board-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12))
            .ToLowerInvariant();
    }

    private static void EnsureDistinctPaths(
        string configPath,
        string? inviteOutput,
        string? packagePath)
    {
        var config = Path.GetFullPath(configPath);
        // Blank optional paths become null, and SamePath treats null as never matching.
        var invite = string.IsNullOrWhiteSpace(inviteOutput)
            ? null
            : Path.GetFullPath(inviteOutput);
        var package = string.IsNullOrWhiteSpace(packagePath)
            ? null
            : Path.GetFullPath(packagePath);

        if (SamePath(config, invite) || SamePath(config, package) || SamePath(invite, package))
        {
            throw new ArgumentException(
                "Configuration, invitation output, and release package paths must be distinct.");
        }
    }

    private static bool SamePath(string? left, string? right)
    {
        // Case is ignored only on Windows. Elsewhere, A.json and a.json count as different files.
        return left != null && right != null &&
            string.Equals(
                left,
                right,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Rechecks every secret, including values preserved from an existing file that skipped
    /// generation.
    /// </summary>
    private static void ValidateSecrets(CollaborationServerConfigurationDocument configuration)
    {
        var values = new[]
        {
            configuration.InviteToken,
            configuration.OwnerToken,
            configuration.ViewerInviteToken
        };
        if (values.Any(value => string.IsNullOrWhiteSpace(value) || value.Length < 16))
        {
            throw new InvalidDataException(
                "All configured invitation tokens must contain at least 16 characters.");
        }

        // Any duplicate lowers the distinct count. For example, three tokens with two distinct
        // values fail.
        if (values.Distinct(StringComparer.Ordinal).Count() != values.Length)
        {
            throw new InvalidDataException(
                "Editor, owner, and viewer invitation tokens must be distinct.");
        }

        if (string.IsNullOrWhiteSpace(configuration.ProClaim) ||
            configuration.ProClaim.Length < 16)
        {
            throw new InvalidDataException(
                "The configured Pro claim must contain at least 16 characters.");
        }

        // The admin token has its own length range, 32 to 512 characters, and may not contain
        // control characters.
        if (string.IsNullOrWhiteSpace(configuration.AdminToken) ||
            configuration.AdminToken.Length < 32 ||
            configuration.AdminToken.Length > 512 ||
            configuration.AdminToken.Any(char.IsControl))
        {
            throw new InvalidDataException(
                "The configured administration token must contain 32 to 512 non-control characters.");
        }

        // Compares the admin token against the three invitation tokens and the claim.
        if (values.Append(configuration.ProClaim)
            .Any(value => string.Equals(value, configuration.AdminToken, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "The administration token must be distinct from invitation and entitlement secrets.");
        }
    }

    private static string? NormalizeOptionalPublicEndpoint(string? value)
    {
        return CollaborationServerConfiguration.ParsePublicEndpoint(value)?.AbsoluteUri;
    }

    private static string? NormalizeOptionalAccountAuthorityOrigin(string? value)
    {
        return CollaborationServerConfiguration.ParseAccountAuthorityOrigin(value)?.AbsoluteUri;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null, empty or whitespace, or an empty string when
        // none qualifies. Argument order therefore sets precedence.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    internal sealed record SetupResult(
        string ConfigPath,
        string Invitation,
        CollaborationServerConfigurationDocument Configuration);

    /// <summary>
    /// Holds the parsed command-line values. Parse makes ConfigPath and a non-blank InviteOutput
    /// absolute.
    /// </summary>
    internal sealed class SetupArguments
    {
        public required string ConfigPath { get; init; }
        public string? ListenUrl { get; init; }
        public string? PublicEndpoint { get; init; }
        public string? AccountAuthorityOrigin { get; init; }
        public string? DataPath { get; init; }
        public string? ReleasePackage { get; init; }
        public string? Version { get; init; }
        public string? MinimumOnlineVersion { get; init; }
        public string? AssetRoot { get; init; }
        public string? InviteOutput { get; init; }

        public static SetupArguments Parse(string[] args, bool allowReleaseOptions)
        {
            string? configPath = null;
            string? listenUrl = null;
            string? requestedPublicEndpoint = null;
            string? requestedAccountAuthorityOrigin = null;
            string? dataPath = null;
            string? assetRoot = null;
            string? releasePackage = null;
            string? version = null;
            string? minimumOnlineVersion = null;
            string? inviteOutput = null;

            // Arguments are read strictly as flag/value pairs. Each pass consumes two entries, so
            // a trailing flag with no value fails, and the next argument is taken as the value
            // even if it looks like a flag.
            for (var index = 0; index < args.Length; index++)
            {
                var option = args[index];
                if (index + 1 >= args.Length)
                {
                    throw new ArgumentException($"Missing value after '{option}'.");
                }

                var value = args[++index];
                // Flags match case-insensitively, and a repeated flag overwrites its earlier
                // value. When allowReleaseOptions is false, the guarded flags fall through to the
                // unknown-option error.
                switch (option.ToLowerInvariant())
                {
                    case "--config":
                        configPath = value;
                        break;
                    case "--listen" when allowReleaseOptions:
                        listenUrl = value;
                        break;
                    case "--public-endpoint":
                        requestedPublicEndpoint = value;
                        break;
                    case "--account-authority-origin" when allowReleaseOptions:
                        requestedAccountAuthorityOrigin = value;
                        break;
                    case "--data" when allowReleaseOptions:
                        dataPath = value;
                        break;
                    case "--asset-root" when allowReleaseOptions:
                        assetRoot = value;
                        break;
                    case "--release-package" when allowReleaseOptions:
                        releasePackage = value;
                        break;
                    case "--version" when allowReleaseOptions:
                        version = value;
                        break;
                    case "--minimum-online-version" when allowReleaseOptions:
                        minimumOnlineVersion = value;
                        break;
                    case "--invite-output":
                        inviteOutput = value;
                        break;
                    default:
                        throw new ArgumentException($"Unknown setup option '{option}'.");
                }
            }

            // The configuration path is the only required option for both commands.
            if (string.IsNullOrWhiteSpace(configPath))
            {
                throw new ArgumentException("--config <path> is required.");
            }

            return new SetupArguments
            {
                ConfigPath = Path.GetFullPath(configPath),
                ListenUrl = listenUrl,
                PublicEndpoint = requestedPublicEndpoint,
                AccountAuthorityOrigin = requestedAccountAuthorityOrigin,
                DataPath = dataPath,
                AssetRoot = assetRoot,
                ReleasePackage = releasePackage,
                Version = version,
                MinimumOnlineVersion = minimumOnlineVersion,
                InviteOutput = string.IsNullOrWhiteSpace(inviteOutput)
                    ? null
                    : Path.GetFullPath(inviteOutput)
            };
        }
    }
}
