/*
 * Splits a version string such as F1.2.3 into its leading F, H or S letter and three integer
 * parts. A null string is kept as empty, and text that does not match the pattern leaves
 * PrefixError and VersionError in every field.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace NordeLix
{
    public class DeviceVersion
    {
        public const string PrefixError = "";
        public const int VersionError = -1;

        public DeviceVersion(string String)
        {
            this.String = String ?? string.Empty;
            var versionRegex = new Regex(@"^[FHS]([\w.]+)\.([\w.]+)\.([\w.]+)$");
            if (versionRegex.IsMatch(this.String))
            {
                var groups = versionRegex.Match(this.String).Groups;
                // Group 0 is the whole match, so its first character is the leading F, H or S
                // letter.
                Prefix = groups[0].Value.FirstOrDefault().ToString();
                Major = DataUtils.ParseInt(groups[1].Value, VersionError);
                Minor = DataUtils.ParseInt(groups[2].Value, VersionError);
                Patch = DataUtils.ParseInt(groups[3].Value, VersionError);
            }
            else
            {
                Prefix = PrefixError;
                Major = VersionError;
                Minor = VersionError;
                Patch = VersionError;
            }
        }

        public string String { get; }
        public string Prefix { get; }
        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
    }
}
