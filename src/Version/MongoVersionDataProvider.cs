/*
 * Mongo data provider for VersionEntry documents in the named collection. It passes a
 * VersionBsonDataModelRegistrar to the base class, which supplies the entry's BSON mapping.
 */
using NationalInstruments.Skyline.DataStore.Providers.Mongo;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Version
{
    internal class MongoVersionDataProvider : MongoDataProvider<VersionEntry>
    {
        public MongoVersionDataProvider(IMongoDataContext context, string collectionName)
            : base(context, collectionName, new VersionBsonDataModelRegistrar())
        { }
    }
}
