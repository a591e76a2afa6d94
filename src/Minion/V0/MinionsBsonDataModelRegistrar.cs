/*
 * Registers MongoDB BSON class maps for the V0 minion types, giving each mapped property a
 * snake_case element name, and adds a dictionary serialization provider. The nested types are
 * mapped here too, so the activation, license, connection and data sub-documents inside a minion
 * document use the same naming. All registration runs under a single check on MinionEntry. Calling
 * RegisterModel again therefore does nothing, which matters because the driver rejects a class map
 * that is registered twice.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    /// <summary>
    /// Mongo configuration for Minion data access
    /// </summary>
    public class MinionsBsonDataModelRegistrar : IBsonDataModelRegistrar
    {
        /// <summary>
        /// Registers the Minion data model
        /// </summary>
        public void RegisterModel()
        {
            // Only MinionEntry is checked. If any of the other types were registered elsewhere
            // before this runs, their second registration would fail.
            if (!BsonClassMap.IsClassMapRegistered(typeof(MinionEntry)))
            {
                BsonClassMap.RegisterClassMap<MinionEntry>(cm =>
                    {
                        cm.MapProperty(minion => minion.Id).SetElementName("id");
                        cm.MapProperty(minion => minion.CreatedTimestamp).SetElementName("created_timestamp");
                        cm.MapProperty(minion => minion.LastUpdatedTimestamp).SetElementName("last_updated_timestamp");
                        cm.MapProperty(minion => minion.Activation).SetElementName("activation");
                        cm.MapProperty(minion => minion.Connected).SetElementName("connected");
                        cm.MapProperty(minion => minion.Grains).SetElementName("grains");
                        cm.MapProperty(minion => minion.SysApi).SetElementName("sysapi");
                        cm.MapProperty(minion => minion.Packages).SetElementName("packages");
                        cm.MapProperty(minion => minion.Feeds).SetElementName("feeds");
                        cm.MapProperty(minion => minion.Keywords).SetElementName("keywords");
                        cm.MapProperty(minion => minion.Properties).SetElementName("properties");
                        cm.MapProperty(minion => minion.Groups).SetElementName("groups");
                        // Both minion timestamps are stored as BSON DateTime values and come back
                        // with DateTimeKind.Local instead of the default UTC.
                        cm.GetMemberMap(minion => minion.CreatedTimestamp).SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                        cm.GetMemberMap(minion => minion.LastUpdatedTimestamp).SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                        // Marks MinionEntry as the root of its class hierarchy for the driver's
                        // discriminator handling.
                        cm.SetIsRootClass(true);
                    });

                BsonClassMap.RegisterClassMap<LicenseData>(cm =>
                    {
                        cm.MapProperty(license => license.Name).SetElementName("license_name");
                        cm.MapProperty(license => license.Version).SetElementName("license_version");
                    });

                BsonClassMap.RegisterClassMap<ActivationData>(cm =>
                    {
                        // This timestamp has no custom serializer, so it uses the driver's default
                        // DateTime handling, unlike the two minion timestamps above.
                        cm.MapProperty(activation => activation.LastUpdatedTimestamp).SetElementName("last_updated_timestamp");
                        cm.MapProperty(activation => activation.Activated).SetElementName("activated");
                        cm.MapProperty(activation => activation.License).SetElementName("license");
                    });

                BsonClassMap.RegisterClassMap<MinionConnection>(cm =>
                    {
                        // The property name is LastUpdateTimestamp, but its element name is the
                        // same last_updated_timestamp used by the other types.
                        cm.MapProperty(connection => connection.LastUpdateTimestamp).SetElementName("last_updated_timestamp");
                        cm.MapProperty(connection => connection.State).SetElementName("state");
                        cm.MapProperty(connection => connection.Timestamp).SetElementName("timestamp");
                    });

                // Each data-property subclass maps only its own Data member. This registrar sets
                // no element name for the inherited LastUpdatedTimestamp.
                BsonClassMap.RegisterClassMap<MinionDictionaryDataProperty>(cm =>
                    {
                        cm.MapProperty(property => property.Data).SetElementName("data");
                    });

                BsonClassMap.RegisterClassMap<MinionObjectListDataProperty>(cm =>
                    {
                        cm.MapProperty(property => property.Data).SetElementName("data");
                    });

                BsonClassMap.RegisterClassMap<MinionStringListDataProperty>(cm =>
                    {
                        cm.MapProperty(property => property.Data).SetElementName("data");
                    });

                // The provider is added inside the same guard, so it is registered at most once
                // per process by this method.
                BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());
            }
        }
    }
}
