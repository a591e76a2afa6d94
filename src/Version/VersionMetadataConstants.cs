/*
 * Holds the element name under which VersionEntry.Version is stored in BSON.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Version
{
    internal class VersionMetadataConstants
    {
        internal const string Version = "Version";
    }
}
