/*
 * Registers the BSON class map for stored job records and, on the first call only, the maps for
 * their configuration, keyword metadata and result, so the nested documents get their chosen
 * element names.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// The class is responsible for registering the property name of <see cref="JobEntry"/> to its equivalent bson field name.
    /// </summary>
    public class JobsBsonDataModelRegistrar :
        IBsonDataModelRegistrar
    {
        /// <summary>
        /// Registers the job properties.
        /// </summary>
        public void RegisterModel()
        {
            // The nested registrars run inside this guard, so they are skipped once the job map
            // exists; each also checks its own type.
            if (!BsonClassMap.IsClassMapRegistered(typeof(JobEntry)))
            {
                BsonClassMap.RegisterClassMap<JobEntry>(cm =>
                {
                    cm.MapProperty(job => job.Jid).SetElementName("jid");
                    // Id goes to an ordinary element named id, not to _id.
                    cm.MapProperty(job => job.Id).SetElementName("id");
                    cm.MapProperty(job => job.CreatedTimestamp).SetElementName("created_timestamp");
                    cm.MapProperty(job => job.LastUpdatedTimestamp).SetElementName("last_updated_timestamp");
                    cm.MapProperty(job => job.JobStateData).SetElementName("_state_data");
                    cm.MapProperty(job => job.State).SetElementName("state");
                    cm.MapProperty(job => job.Config).SetElementName("conf");
                    cm.MapProperty(job => job.Result).SetElementName("result");
                    // This top-level fun is separate from the fun inside the conf subdocument,
                    // which comes from the configuration map.
                    cm.MapProperty(job => job.Functions).SetElementName("fun");
                    // Both timestamps are read back as Local kind.
                    cm.GetMemberMap(job => job.CreatedTimestamp)
                      .SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    cm.GetMemberMap(job => job.LastUpdatedTimestamp)
                      .SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    cm.SetIsRootClass(true);
                });

                // Without their maps the driver would map these types by convention, using
                // property names instead of the names set in their registrars.
                var configRegistrar = new JobConfigurationDataModelRegistrar();
                configRegistrar.RegisterModel();

                var metadataRegistrar = new JobMetadataDataModelRegistrar();
                metadataRegistrar.RegisterModel();

                var resultRegistrar = new JobResultDataModelRegistrar();
                resultRegistrar.RegisterModel();
            }
        }
    }
}
