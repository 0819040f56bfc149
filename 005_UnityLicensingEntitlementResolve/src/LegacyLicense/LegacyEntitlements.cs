/*
 * Holds the string identifiers of legacy entitlements as compile-time constants, so code that
 * builds or checks entitlements shares one spelling. For example, the ULF entitlement group in
 * this program adds the time-limited identifier to a license's entitlements.
 */
namespace Unity.Licensing.EntitlementResolver.LegacyLicense
{
    /// <summary>
    /// Entitlements defined by the legacy (5.x and 2017 workloads) licensing system.
    /// </summary>
    public static class LegacyEntitlements
    {
        /// <summary>
        /// Values are dotted names. All but the last sit under the editor prefix, and sub-features
        /// extend their parent's name, as the platform and watermark entries show.
        /// </summary>
        public const string UseEditor = @"com.unity.editor";
        public const string UseEditorUi = @"com.unity.editor.ui";
        public const string UseEditorHeadless = @"com.unity.editor.headless";
        public const string UseClusterRendering = @"com.unity.editor.cluster";
        public const string UseDarkSkin = @"com.unity.editor.dark-skin";
        public const string DisableEditorAnalytics = @"com.unity.editor.disable-editor-analytics";
        public const string DisableSplashScreen = @"com.unity.editor.disable-splash-screen";
        public const string UseLegacyEmbeddedFlag = @"com.unity.editor.legacy.embedded";
        public const string UseLegacyProFlag = @"com.unity.editor.legacy.pro";
        public const string UseLegacyTeamLicense = @"com.unity.editor.legacy.team-license";
        /// <summary>
        /// Some platforms pair a base identifier with a separate one ending in ".pro", so the base
        /// and pro entitlements are two distinct strings in any entitlement set.
        /// </summary>
        public const string BuildForAndroid = @"com.unity.editor.platforms.android";
        public const string BuildForAndroidPro = @"com.unity.editor.platforms.android.pro";
        public const string BuildForiOS = @"com.unity.editor.platforms.ios";
        public const string BuildForiOSPro = @"com.unity.editor.platforms.ios.pro";
        public const string BuildForNintendo3Ds = @"com.unity.editor.platforms.nintendo3ds";
        public const string BuildForPS4 = @"com.unity.editor.platforms.ps4";
        public const string BuildForUwp = @"com.unity.editor.platforms.uwp";
        public const string BuildForWinRtPro = @"com.unity.editor.platforms.uwp.pro";
        public const string BuildForVita = @"com.unity.editor.platforms.vita";
        public const string BuildForXboxOne = @"com.unity.editor.platforms.xboxone";
        public const string BuildForPzazz = @"com.unity.editor.platforms.pzazz";
        public const string DisableWatermarking = @"com.unity.editor.watermarks.disable";
        public const string UseEduWatermark = @"com.unity.editor.watermarks.edu";
        public const string UsePrototypingWatermark = @"com.unity.editor.watermarks.prototyping";
        public const string UseTrialWatermark = @"com.unity.editor.watermarks.trial";
        /// <summary>
        /// The ULF group adds this when the license specifies features and has a stop date. Because
        /// it goes into a HashSet, a feature that already maps to it is not duplicated.
        /// </summary>
        public const string UseTimeLimitedLicense = @"com.unity.editor.time-limited-license";
        public const string UseUnityForSmallThings = @"com.unity.tiny";
    }
}
