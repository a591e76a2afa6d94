using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System;
using System.Linq.Expressions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Groups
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
            if (!BsonClassMap.IsClassMapRegistered(typeof(GroupEntry)))
            {
                BsonClassMap.RegisterClassMap<GroupEntry>(cm =>
                {
                    // Id is stored as the document's _id, so it is unique per collection.
                    cm.MapIdProperty(group => group.Id).SetElementName("_id");
                    cm.MapProperty(group => group.LastUpdatedTimestamp).SetElementName(GroupMetadataConstants.LastUpdatedTimestampKey);
                    cm.MapProperty(group => group.OrgId).SetElementName("orgId");
                    cm.MapProperty(group => group.Name).SetElementName(GroupMetadataConstants.Name);
                    // The value is read back as Local time. It is stored as a BSON DateTime in
                    // UTC.
                    cm.GetMemberMap(group => group.LastUpdatedTimestamp)
                      .SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    cm.SetIsRootClass(true);
                });
            }
        }
    }
}
