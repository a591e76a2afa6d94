/*
 * BSON serializer for a package-version dictionary that writes with the base dictionary behavior,
 * but never rebuilds the dictionary when reading.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class PackageVersionsSerializer : DictionaryInterfaceImplementerSerializer<Dictionary<string, VersionGroup[]>, string, VersionGroup[]>
    {
        protected override Dictionary<string, VersionGroup[]> DeserializeValue(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            // Skipping moves the reader past the stored value so the fields after it still
            // deserialize.
            context.Reader.SkipValue();
            return null;
        }
    }
}
