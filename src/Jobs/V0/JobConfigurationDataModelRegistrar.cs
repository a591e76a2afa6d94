using MongoDB.Bson.Serialization;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System.Linq.Expressions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// The class is responsible for registering the property name of <see cref="JobConfigurationEntry"/> to its equivalent bson field name.
    /// </summary>
    public class JobConfigurationDataModelRegistrar :
        IBsonDataModelRegistrar
    {
        /// <summary>
        /// Registers the job configuration properties.
        /// </summary>
        public void RegisterModel()
        {
            // Class maps can be registered only once per process, and registering again throws.
            // The check makes repeated calls harmless.
            if (!BsonClassMap.IsClassMapRegistered(typeof(JobConfigurationEntry)))
            {
                BsonClassMap.RegisterClassMap<JobConfigurationEntry>(cm =>
                {
                    // Element names match the stored lower-case field names; "kwargs" holds the
                    // JobKeywordArguments object.
                    cm.MapProperty(job => job.Arg).SetElementName("arg");
                    cm.MapProperty(job => job.Fun).SetElementName("fun");
                    cm.MapProperty(job => job.JobKeywordArguments).SetElementName("kwargs");
                    cm.MapProperty(job => job.Tgt).SetElementName("tgt");
                    cm.MapProperty(job => job.User).SetElementName("user");
                });

                // This runs only on first registration, so the dictionary provider is added once
                // from this path.
                BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());
            }
        }
    }
}
