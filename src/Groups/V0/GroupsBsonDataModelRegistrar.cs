/*
 * Registers the BSON class map for the older group entry type once per process, naming each stored
 * element and fixing how the id and timestamp are written.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System;
using System.Linq.Expressions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Groups.V0
{
    /// <summary>
    /// The class is responsible for registering the property name of <see cref="GroupEntry"/> to its equivalent bson field name.
    /// </summary>
    public class GroupsBsonDataModelRegistrar :
        IBsonDataModelRegistrar
    {
        /// <summary>
        /// Registers the Id and Group properties.
        /// </summary>
        public void RegisterModel()
        {
            // The guard makes repeat calls harmless, as the driver rejects a second map
            // registration for the same type.
            if (!BsonClassMap.IsClassMapRegistered(typeof(GroupEntry)))
            {
                BsonClassMap.RegisterClassMap<GroupEntry>(cm =>
                {
                    // Id is stored as a BSON ObjectId, so it must hold a 24-hex-digit string;
                    // other strings fail to serialize, unlike the GUID ids of the newer group
                    // entry.
                    cm.MapIdProperty(group => group.Id).SetElementName("_id")
                      .SetSerializer(new StringSerializer(BsonType.ObjectId));
                    cm.MapProperty(group => group.Gid).SetElementName("gid");
                    cm.MapProperty(group => group.LastUpdatedTimestamp).SetElementName("last_updated_timestamp");
                    cm.MapProperty(group => group.Name).SetElementName("name");
                    cm.MapProperty(group => group.Type).SetElementName("type");
                    cm.MapProperty(group => group.ParentGid).SetElementName("parentGid");
                    // Timestamps are read back as Local kind.
                    cm.GetMemberMap(group => group.LastUpdatedTimestamp)
                      .SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    cm.SetIsRootClass(true);
                });
            }
        }
    }
}
