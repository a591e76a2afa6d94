using MongoDB.Bson.Serialization;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System.Linq.Expressions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// The class is responsible for registering the property name of <see cref="JobResultEntry"/> to its equivalent bson field name.
    /// </summary>
    public class JobResultDataModelRegistrar :
        IBsonDataModelRegistrar
    {
        /// <summary>
        /// Registers the job result properties.
        /// </summary>
        public void RegisterModel()
        {
            // The map is registered once; later calls do nothing.
            if (!BsonClassMap.IsClassMapRegistered(typeof(JobResultEntry)))
            {
                BsonClassMap.RegisterClassMap<JobResultEntry>(cm =>
                {
                    cm.MapProperty(job => job.Retcode).SetElementName("retcode");
                    cm.MapProperty(job => job.Return).SetElementName("return");
                    cm.MapProperty(job => job.Success).SetElementName("success");
                    // StatusCode is never stored. It exists only in memory and is lost on a round
                    // trip through the database.
                    cm.UnmapMember(job => job.StatusCode);
                });

                BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());
            }
        }
    }
}
