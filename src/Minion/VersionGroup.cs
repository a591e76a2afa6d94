namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Version group of a minion package.
    /// </summary>
    public class VersionGroup
    {
        /// <summary>
        /// Text before the digits of this group; a tilde is stored as a control character so it
        /// orders first.
        /// </summary>
        public string NonDigitGroup { get; set; }

        /// <summary>
        /// Numeric value of the group, or -1 when the group has no digits.
        /// </summary>
        public int DigitGroup { get; set; }
    }
}
