/*
 * Represents a major.minor.patch version with an optional numeric prerelease part, parsed from
 * text by FromString and printed back by ToString. A negative prerelease, -1 by default, marks a
 * release. Ordering rests on operator <, which compares major, minor and patch in turn and then
 * ranks a release above any prerelease of the same triple. The >, <= and >= operators are built
 * from < and ==, and Equals and GetHashCode use all four fields.
 */
using System;
using System.Text.RegularExpressions;

namespace Autodesk.Civil.Brirono
{
    public struct SemVersion
    {
        public int major;
        public int minor;
        public int patch;
        /// <summary>
        /// Negative means no prerelease; the constructor default and FromString both use -1.
        /// </summary>
        public int prerelease;

        /// <summary>
        /// Equal to 0.0.0 with no prerelease, so it prints as "0.0.0".
        /// </summary>
        public static readonly SemVersion NO_GO_VERSION = new SemVersion(0, 0, 0, -1);
        public SemVersion(int major, int minor = 0, int patch = 0, int prerelease = -1)
        {
            this.major = major;
            this.minor = minor;
            this.patch = patch;
            this.prerelease = prerelease;
        }

        public override bool Equals(Object o)
        {
            if (!(o is SemVersion))
            {
                return false;
            }
            SemVersion other = (SemVersion)o;
            return this == other;
        }

        public override int GetHashCode()
        {
            // Mixes the same four fields that == compares, so equal versions get equal hashes.
            var hash = 17;
            hash = hash * 23 + major;
            hash = hash * 23 + minor;
            hash = hash * 23 + patch;
            hash = hash * 23 + prerelease;
            return hash;
        }

        public static bool operator ==(SemVersion left, SemVersion right)
        {
            return left.major == right.major && left.minor == right.minor && left.patch == right.patch && left.prerelease == right.prerelease;
        }

        public static bool operator !=(SemVersion left, SemVersion right)
        {
            return !(left == right);
        }

        public static bool operator <(SemVersion left, SemVersion right)
        {
            if (left.major < right.major)
            {
                return true;
            }
            else if (right.major < left.major)
            {
                return false;
            }

            if (left.minor < right.minor)
            {
                return true;
            }
            else if (right.minor < left.minor)
            {
                return false;
            }

            if (left.patch < right.patch)
            {
                return true;
            }
            else if (right.patch < left.patch)
            {
                return false;
            }

            // With the same triple, a release sorts after every prerelease: 1.2.3-4 < 1.2.3 is
            // true, while 1.2.3 < 1.2.3-4 is false. Two prereleases compare by number.
            if ((left.prerelease == right.prerelease))
            {
                return false;
            }
            else if (left.prerelease < 0)
            {
                return false;
            }
            else if (right.prerelease < 0)
            {
                return true;
            }
            else
            {
                return left.prerelease < right.prerelease;
            }
        }

        public static bool operator >(SemVersion left, SemVersion right)
        {
            // True only when left is neither less than nor equal to right. For example, 2.0.0 >
            // 1.9.9 because < is false and the fields differ.
            return !(left < right) && left != right;
        }

        public static bool operator <=(SemVersion left, SemVersion right)
        {
            return left < right || left == right;
        }

        public static bool operator >=(SemVersion left, SemVersion right)
        {
            return left > right || left == right;
        }

        public override String ToString()
        {
            // A prerelease of -1, or of zero and above, round-trips through FromString.
            if (this.prerelease < 0)
            {
                return string.Format("{0}.{1}.{2}", this.major, this.minor, this.patch);
            }
            else
            {
                return string.Format("{0}.{1}.{2}-{3}", this.major, this.minor, this.patch, this.prerelease);
            }
        }

        public static SemVersion FromString(String versionString)
        {
            // The pattern is unanchored, so the version may sit inside other text such as
            // "v1.2.3-4 build".
            var regx = new Regex(@"(\d+)\.(\d+)\.(\d+)\-?(\d*)");

            MatchCollection m = regx.Matches(versionString);

            // No match, or two version-like runs such as "1.2.3 1.2.4", raises FormatException.
            if (m.Count == 1)
            {
                GroupCollection versionPieces = m[0].Groups;

                // Convert.ToInt32 throws OverflowException on digit runs too large for int.
                int major = Convert.ToInt32(versionPieces[1].Captures[0].Value);
                int minor = Convert.ToInt32(versionPieces[2].Captures[0].Value);
                int patch = Convert.ToInt32(versionPieces[3].Captures[0].Value);

                int prerelease = -1;
                // Group 4 is empty when no digits follow the patch, as in "1.2.3" or "1.2.3-",
                // which leaves -1. "1.2.3-7" gives 7.
                if (versionPieces.Count > 4 && versionPieces[4].Captures[0].Value.Length > 0)
                {
                    prerelease = Convert.ToInt32(versionPieces[4].Captures[0].Value);
                }
                return new SemVersion(major, minor, patch, prerelease);
            }
            else
            {
                throw new FormatException("Illegal format");
            }
        }
    }
}
