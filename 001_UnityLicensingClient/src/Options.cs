/*
 * Defines the command-line surface of the licensing client as a set of properties that
 * CommandLineParser fills from long option names through the Option attributes. Flags default to
 * false, and nullable strings and ints stay null unless the option is given. The four
 * Execute*Command properties group those flags into command families, which a caller can test to
 * pick what to run. NamedPipe falls back to the pipe server's default name, and Args holds the raw
 * arguments.
 */
using System.Collections.Generic;
using CommandLine;
using Unity.Licensing.Client.Services;

namespace Unity.Licensing.Client;

public class Options
{
    /// <summary>
    /// Backing field for NamedPipe; it stays null until the init accessor sets it or the getter
    /// fills in the default on first read.
    /// </summary>
    private string? m_NamedPipe;

    [Option("debug", Default = false, HelpText = "Enable debug logging (in file and console)")]
    public bool DebugMode { get; set; }

    [Option("disable-file-watcher", Default = false,
        HelpText = "Disable license and config files reload on change event")]
    public bool DisableFileWatcher { get; set; }

    [Option("showContext", Default = false,
        HelpText = "Display all context values used to describe the identity of the current user (and exit).")]
    public bool ShowContext { get; set; }

    [Option("showEntitlements", Default = false,
        HelpText = "List all entitlements granted to the current user and their properties (and exit).")]
    public bool ShowEntitlements { get; set; }

    [Option("showAllEntitlements", Default = false,
        HelpText =
            "List all entitlements known on this machine and their properties, regardless of whether they are granted to the current user (and exit).")]
    public bool ShowAllEntitlements { get; set; }

    /// <summary>
    /// Declared as a sequence, so CommandLineParser lets one --license take several values.
    /// </summary>
    [Option("license")]
    public IEnumerable<string>? LicenseFiles { get; set; }

    /// <summary>
    /// The option name comes from the SyncEntitlementsArgument constant below, so changing that
    /// constant also renames the flag.
    /// </summary>
    [Option(SyncEntitlementsArgument, Default = false,
        HelpText = "Perform entitlement replication from server (and exit).")]
    public bool SyncEntitlements { get; set; }

    [Option("namedPipe", HelpText = "Listen for entitlement requests on the given named pipe.")]
    public string NamedPipe
    {
        // The null-coalescing assignment stores the default on first read. Example: with no
        // --namedPipe, the first read stores MultiClientPipeServer.DefaultPipeName and every later
        // read returns that same value.
        get => m_NamedPipe ??= MultiClientPipeServer.DefaultPipeName;
        init => m_NamedPipe = value;
    }

    /// <summary>
    /// Hidden = true keeps the option out of the generated help screen, but it still parses
    /// normally.
    /// </summary>
    [Option("get-access-token", Default = false, Hidden = true,
        HelpText = "Get access token from Genesis. Must be used with --username, --password, and --cloudEnvironment")]
    public bool GetAccessToken { get; set; }

    /// <summary>
    /// Can be given either as -c or as --cloudEnvironment.
    /// </summary>
    [Option('c', "cloudEnvironment", Hidden = true,
        HelpText = "Set environment used as a url suffix for remote calls.")]
    public string? CloudEnvironment { get; set; }

    /// <summary>
    /// Nullable, so an absent option (null) can be told apart from any given value. Even
    /// --borrow-license 0 sets HasValue and so counts toward ExecuteLicensingCommand.
    /// </summary>
    [Option("borrow-license", Hidden = true, Default = null,
        HelpText = "Acquire or renew a borrow license lease for the specified number of days.")]
    public int? BorrowLicense { get; set; }

    [Option("acquire-floating", Default = false, HelpText = "Acquire floating license lease.")]
    public bool AcquireLicense { get; set; }

    /// <summary>
    /// ExecuteLicensingCommand only tests RenewLease against null, so any given token counts,
    /// including an empty one. The same holds for ReturnLease and ReturnBorrow.
    /// </summary>
    [Option("renew-floating", Default = null, HelpText = "Renew floating license lease with the given token.")]
    public string? RenewLease { get; set; }

    [Option("return-floating", Default = null, HelpText = "Return floating license lease with the given token.")]
    public string? ReturnLease { get; set; }

    [Option("return-borrow", Hidden = true, Default = null, HelpText = "Return a borrowed license before the expiration date.")]
    public string? ReturnBorrow { get; set; }

    [Option("showRemoteEntitlements", Default = false,
        HelpText = "Show available entitlements from remote (cloud or licensing server.")]
    public bool ShowRemoteEntitlements { get; set; }

    [Option("activateSession", Default = false,
        HelpText = "Activate a licensing session for a given organization of the user.")]
    public bool ActivateSession { get; set; }

    [Option("destroySession", Default = false,
        HelpText = "Destroy the license session associated to the given guid.")]
    public bool DestroySession { get; set; }

    /// <summary>
    /// SessionId and Organization only carry parameters for other commands, so none of the
    /// Execute*Command groups below test them.
    /// </summary>
    [Option("sessionId", Default = null, HelpText = "A license session id.")]
    public string? SessionId { get; set; }

    [Option("organization", Default = null, HelpText = "The user's organization.")]
    public string? Organization { get; set; }

    [Option("accessToken", Default = null,
        HelpText =
            "Optional access token used to request license server API. If token is not provided, accessToken file from Hub will be used instead.")]
    public string? AccessToken { get; set; }

    [Option("username", Default = null,
        HelpText = "Optional user name used to request license server API. Must be used with --password")]
    public string? Username { get; set; }

    [Option("password", Default = null,
        HelpText = "Optional password used to request license server API. Must be used with --username")]
    public string? Password { get; set; }

    [Option("activate-all", Default = false,
        HelpText =
            "Activate all subscriptions assigned to the user on the current machine. Must be used with --accessToken or --username and --password.")]
    public bool ActivateAll { get; set; }

    [Option("include-personal", Default = false,
        HelpText =
            "Fallback to Personal Edition if no seats are assigned to the user with --activate-all.")]
    public bool IncludePersonal { get; set; }

    [Option("deactivate-all", Default = false,
        HelpText =
            "Deactivate all subscriptions assigned to the user on the current machine. Must be used with --accessToken or --username and --password.")]
    public bool DeactivateAll { get; set; }

    [Option("disable-auto-shutdown", Default = false,
        HelpText =
            "Disable licensing client's auto shutdown. Default value is false.")]
    public bool DisableAutoShutdown { get; set; }

    [Option("packages-download-acl", Default = false, HelpText = "Download list of packages access control list.")]
    public bool PackagesDownloadACL { get; set; }

    [Option("packages-show-acl", Default = false, HelpText = "Show list of packages access control list.")]
    public bool PackagesShowACL { get; set; }

    [Option("generate-activation-request", Default = false,
        HelpText = "Generate license activation request file.")]
    public bool GenerateActivationFile { get; set; }

    [Option("activation-folder-path", Default = null,
        HelpText = "Folder path to generate license activation request file in.")]
    public string? ActivationFolderPath { get; set; }

    [Option("activation-product-name", Default = null,
        HelpText = "Product name for license activation request.")]
    public string? ActivationProductName { get; set; }

    [Option("activation-product-version", Default = null,
        HelpText = "Product version for license activation request.")]
    public string? ActivationProductVersion { get; set; }

    [Option("generate-alf-request", Default = false,
        HelpText =
            "Generate license request for offline/manual activation of the Unity_lic.ulf (use " +
            " with --activation-product-name and --activation-file-path)")]
    public bool GenerateAlfFile { get; set; }

    [Option("activation-file-path", Default = null,
        HelpText = "File path to generate license activation request file in.")]
    public string? ActivationFilePath { get; set; }

    [Option("update-license", Default = false,
        HelpText =
            "Update Unity license file on the current machine. Must be used with --accessToken or --username and --password.")]
    public bool UpdateLicense { get; set; }

    [Option("show-seats", Default = false,
        HelpText =
            "List all subscriptions that are assigned to the current user. This command must be used with --accessToken or --username and --password. Optionally, --organization can be used with this command to filter the results for a given organization. The output will indicate whether the subscription is already activated on the current machine or not.")]
    public bool ShowSeats { get; set; }

    [Option("activate-ulf", Default = false,
        HelpText =
            "Acquire Unity ULF license file. Add --serial parameter to activate a PRO license")]
    public bool ActivateUlf { get; set; }

    [Option("serial", Default = null, HelpText = "The serial number to activate a PRO ULF license file")]
    public string? Serial { get; set; }

    [Option("update-ulf", Default = false,
        HelpText =
            "Update Unity ULF license file")]
    public bool UpdateUlf { get; set; }

    [Option("return-ulf", Default = false,
        HelpText =
            "Return Unity ULF license file")]
    public bool ReturnUlf { get; set; }

    /// <summary>
    /// True when any floating, borrow or session command is requested. Example: "--renew-floating
    /// abc" sets RenewLease to "abc", which makes this true. ShowContext, ShowEntitlements,
    /// ShowAllEntitlements and SyncEntitlements are in none of the four groups.
    /// </summary>
    public bool ExecuteLicensingCommand => DestroySession || ActivateSession || ShowRemoteEntitlements || AcquireLicense || BorrowLicense.HasValue || RenewLease != null || ReturnLease != null || ReturnBorrow != null;

    /// <summary>
    /// Groups the account-based commands: seat activation and deactivation, ULF handling, license
    /// update and the hidden access-token command.
    /// </summary>
    public bool ExecuteGenesisLicensingCommand => UpdateLicense || ActivateAll || DeactivateAll || ShowSeats || ActivateUlf || UpdateUlf || ReturnUlf || GetAccessToken;

    /// <summary>
    /// True for either of the package access-list commands.
    /// </summary>
    public bool ExecutePackageCommand => PackagesDownloadACL || PackagesShowACL;

    /// <summary>
    /// True when either kind of offline activation request file is requested.
    /// </summary>
    public bool ExecuteLicenseActivationCommand => GenerateActivationFile || GenerateAlfFile;

    /// <summary>
    /// Only SyncEntitlementsArgument is used in an attribute here. The other constants repeat the
    /// literal names given on their Option attributes, so renaming one of those options means
    /// changing both places.
    /// </summary>
    public const string SyncEntitlementsArgument = "syncEntitlements";
    public const string ActivateAllArgument = "activate-all";
    public const string DeactivateAllArgument = "deactivate-all";
    public const string ActivateUlfArgument = "activate-ulf";
    public const string UpdateUlfArgument = "update-ulf";
    public const string ReturnUlfArgument = "return-ulf";

    /// <summary>
    /// Starts as an empty array rather than null, so callers can enumerate Args even when nothing
    /// has assigned it.
    /// </summary>
    public IEnumerable<string> Args { get; set; } = System.Array.Empty<string>();
}
