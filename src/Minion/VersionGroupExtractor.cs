using System;
using System.Linq;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public static class VersionGroupExtractor
    {
        /// <summary>
        /// Control character 8 sorts below digits and letters in ordinal comparison, so "~" parts
        /// order before anything else.
        /// </summary>
        private static readonly char TildeReplacedChar = (char)8;

        public static List<VersionGroup> Extract(string version)
        {
            List<VersionGroup> groups = new List<VersionGroup>();

            // An empty or fully consumed string yields an empty list, which makes Equal match all
            // and the other comparisons match none.
            string versionWithoutEpoch = RemoveEpochIfPresent(version);
            while (!string.IsNullOrEmpty(versionWithoutEpoch))
            {
                VersionGroup group = ExtractFirstGroup(versionWithoutEpoch, out string remainingVersion);
                groups.Add(group);

                versionWithoutEpoch = remainingVersion;
            }

            return groups;
        }

        private static string RemoveEpochIfPresent(string version)
        {
            // Only a numeric prefix before the first colon counts as epoch, and it is dropped;
            // "2:1.0" becomes "1.0", and text after a second colon is kept.
            string[] split = version.Split(':', 2);
            return (split.Length > 1 && int.TryParse(split[0], out int _)) ? split[1] : version;
        }

        private static VersionGroup ExtractFirstGroup(string version, out string remainingVersion)
        {
            remainingVersion = string.Empty;
            if (version.Length == 0)
            {
                return new VersionGroup() { DigitGroup = -1, NonDigitGroup = string.Empty };
            }

            // Each group is leading non-digits followed by digits, so "1.2rc3" gives ("", 1),
            // (".", 2), ("rc", 3).
            char[] nonDigitPrefix = version.TakeWhile(x => !Char.IsDigit(x)).ToArray();

            // Tilde is replaced by a control character, so that it sorts before digits and letters
            // in lexical ordering.
            string alphaPrefix = (new string(nonDigitPrefix)).Replace('~', TildeReplacedChar);

            char[] digitPrefix = version.Skip(alphaPrefix.Length).TakeWhile(x => Char.IsDigit(x)).ToArray();
            string digitString = new string(digitPrefix);

            // Replacing the tilde keeps the length unchanged, so this offset still matches the
            // original string.
            int currentVersionGroupLength = alphaPrefix.Length + digitString.Length;
            if (version.Length >= currentVersionGroupLength)
            {
                remainingVersion = version.Substring(currentVersionGroupLength);
            }

            // A digit run too long for int, such as a date-time stamp, counts as int.MaxValue.
            int digitGroup = digitPrefix.Length > 0 ? (int.TryParse(digitString, out int parsed) ? parsed : int.MaxValue) : -1;
            return new VersionGroup() { NonDigitGroup = alphaPrefix, DigitGroup = digitGroup };
        }
    }
}
