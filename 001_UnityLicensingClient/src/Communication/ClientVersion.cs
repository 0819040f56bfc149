using System;

namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// A major.minor.patch version, used both for the client's product version and for the
    /// protocol version a client asks for in its handshake.
    /// </summary>
    public class ClientVersion : IComparable<ClientVersion>
    {
        public ClientVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }

        /// <summary>
        /// Accepts "major.minor" (patch 0) and "major.minor.patch", with an optional pre-release
        /// ("-x") or build ("+sha") suffix, which is ignored.
        /// </summary>
        public static bool TryParse(string text, out ClientVersion version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var core = text.Trim();
            var suffixIndex = core.IndexOfAny(new[] { '-', '+' });
            if (suffixIndex >= 0)
                core = core.Substring(0, suffixIndex);

            var parts = core.Split('.');
            if (parts.Length < 2 || parts.Length > 3)
                return false;

            var numbers = new int[3];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                    return false;
            }

            version = new ClientVersion(numbers[0], numbers[1], numbers[2]);
            return true;
        }

        /// <summary>
        /// True when this (requested) version can be served by <paramref name="other"/>: same major
        /// version, and not newer than it.
        /// </summary>
        public bool SemverCompatibleWith(ClientVersion other)
        {
            return other != null && Major == other.Major && CompareTo(other) <= 0;
        }

        public int CompareTo(ClientVersion other)
        {
            if (other is null)
                return 1;
            if (Major != other.Major)
                return Major.CompareTo(other.Major);
            if (Minor != other.Minor)
                return Minor.CompareTo(other.Minor);
            return Patch.CompareTo(other.Patch);
        }

        public static bool operator >=(ClientVersion left, ClientVersion right) => Compare(left, right) >= 0;
        public static bool operator <=(ClientVersion left, ClientVersion right) => Compare(left, right) <= 0;

        private static int Compare(ClientVersion left, ClientVersion right)
        {
            if (left is null)
                return right is null ? 0 : -1;
            return left.CompareTo(right);
        }

        public override string ToString() => $"{Major}.{Minor}.{Patch}";
    }
}
