using MongoDB.Bson.Serialization;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System.Linq.Expressions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// The class is responsible for registering the property name of <see cref="JobKeywordArguments"/> to its equivalent bson field name.
    /// </summary>
    public class JobMetadataDataModelRegistrar :
        IBsonDataModelRegistrar
    {
        /// <summary>
        /// Registers the Metadata property.
        /// </summary>
        public void RegisterModel()
        {
            // The guard keeps a second call from re-registering the map, which would throw.
            if (!BsonClassMap.IsClassMapRegistered(typeof(JobKeywordArguments)))
            {
                BsonClassMap.RegisterClassMap<JobKeywordArguments>(cm =>
                {
                    cm.MapProperty(job => job.Metadata).SetElementName("metadata");
                });

                // This adds a dictionary provider so that the string-keyed Metadata dictionary can
                // be serialized.
                BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());
            }
        }
    }
}
