namespace Unity.Licensing.Platform.Permissions
{
    /// <summary>
    /// Describes the rights to put on a file and its folder.
    /// </summary>
    public class PermissionCommand
    {
        PermissionCommand(IRuntimeInfo runtimeInfo)
        {
            RuntimeInfo = runtimeInfo;
        }

        public IRuntimeInfo RuntimeInfo { get; }

        /// <summary>
        /// Every user may read and write the file and its folder (not what the folder holds).
        /// </summary>
        public bool AllRightsForEveryone { get; private set; }

        /// <summary>
        /// When set, an elevation prompt is shown only if the current user cannot write the file.
        /// </summary>
        public bool OnlyAskElevatedPrivilegeIfCannotWrite { get; set; }

        public static PermissionCommand Make(IRuntimeInfo runtimeInfo)
        {
            return new PermissionCommand(runtimeInfo ?? PlatformHelper.RuntimeInfo);
        }

        public PermissionCommand AllRightsEveryoneNonRecursive()
        {
            AllRightsForEveryone = true;
            return this;
        }
    }
}
