/*
 * Registers the BSON class map for VersionEntry, which stores its Version property under the
 * element name from VersionMetadataConstants and marks the class as a root class.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Version
{
    public class VersionBsonDataModelRegistrar : IBsonDataModelRegistrar
    {
        public void RegisterModel()
        {
            // The check stops a second call from registering the map again, which the MongoDB
            // driver rejects for a type that is already mapped.
            if (!BsonClassMap.IsClassMapRegistered(typeof(VersionEntry)))
            {
                BsonClassMap.RegisterClassMap<VersionEntry>(cm =>
                {
                    cm.MapProperty(version => version.Version)
                        .SetElementName(VersionMetadataConstants.Version);

                    cm.SetIsRootClass(true);
                });
            }
        }
    }
}
