/*
 * Registers the Mongo BSON mapping for JobEntry so stored job documents use snake_case element
 * names and fixed timestamp serializers. It also registers a dictionary serializer provider.
 * RegisterModel is guarded by IsClassMapRegistered, so repeat calls change nothing, and the
 * provider is added only by the call that creates the map.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// A class that can be used to explicitly register the Bson data model
    /// for jobs stored in the Mongo database.
    /// </summary>
    public class JobsBsonDataModelRegistrar : IBsonDataModelRegistrar
    {
        /// <inheritdoc/>
        public void RegisterModel()
        {
            // The check is needed because BsonClassMap.RegisterClassMap throws when a map for the
            // type already exists.
            if (!BsonClassMap.IsClassMapRegistered(typeof(JobEntry)))
            {
                BsonClassMap.RegisterClassMap<JobEntry>(cm =>
                {
                    // These element names are the stored field names, so renaming one makes
                    // existing documents no longer fill that property.
                    cm.MapProperty(job => job.Jid).SetElementName("jid");
                    cm.MapProperty(job => job.Id).SetElementName("id");
                    cm.MapProperty(job => job.CreatedTimestamp).SetElementName("created_timestamp");
                    cm.MapProperty(job => job.LastUpdatedTimestamp).SetElementName("last_updated_timestamp");
                    cm.MapProperty(job => job.DispatchedTimestamp).SetElementName("dispatched_timestamp");
                    cm.MapProperty(job => job.ScheduledTimestamp).SetElementName("scheduled_timestamp");
                    cm.MapProperty(job => job.CompletingTimestamp).SetElementName("completing_timestamp");
                    cm.MapProperty(job => job.State).SetElementName("state");
                    cm.MapProperty(job => job.Metadata).SetElementName("metadata");
                    cm.MapProperty(job => job.Config).SetElementName("config");
                    cm.MapProperty(job => job.Result).SetElementName("result");
                    // With DateTimeKind.Local these values are written as BSON DateTime and come
                    // back as local time when read.
                    cm.GetMemberMap(job => job.CreatedTimestamp).SetSerializer(
                        new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    cm.GetMemberMap(job => job.LastUpdatedTimestamp).SetSerializer(
                        new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    // Dispatched timestamp may be null, so it needs the nullable serializer.
                    // Scheduled and completing timestamps keep the driver's default serializer.
                    cm.GetMemberMap(job => job.DispatchedTimestamp).SetSerializer(
                        new NullableDateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    // Marks JobEntry as the root of its class hierarchy for the driver's
                    // discriminator handling.
                    cm.SetIsRootClass(true);
                });

                // Required to be able to check for inner properties in the Mongo filtering
                BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());
            }
        }
    }
}
