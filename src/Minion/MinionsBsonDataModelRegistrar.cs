/*
 * Registers MongoDB BSON mappings for the minion document and its nested parts. Each nested type
 * gets its own class map with fixed element names, so C# property names can change without
 * changing stored field names. Timestamps are read back as local time. A string-keyed dictionary
 * serializer provider is also registered, and the whole set is registered at most once per
 * process.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionsBsonDataModelRegistrar: IBsonDataModelRegistrar
    {
        /// <summary>
        /// Must run before any minion type is first serialized or deserialized. If the driver has
        /// already built an automatic class map for one of these types, registering it here throws.
        /// </summary>
        public void RegisterModel()
        {
            // Only MinionEntry is checked, so every map below is registered together, or all are
            // skipped when MinionEntry already has one.
            if (!BsonClassMap.IsClassMapRegistered(typeof(MinionEntry)))
            {
                // An initializer is supplied and AutoMap is not called, so only the properties
                // listed here are written to or read from the document.
                BsonClassMap.RegisterClassMap<MinionEntry>(cm =>
                {
                    cm.MapProperty(minion => minion.Id).SetElementName("minion_id");
                    cm.MapProperty(minion => minion.Alias).SetElementName("alias");
                    cm.MapProperty(minion => minion.CreatedTimestamp).SetElementName("created_timestamp");
                    cm.MapProperty(minion => minion.LastUpdatedTimestamp).SetElementName("last_updated_timestamp");
                    cm.MapProperty(minion => minion.Activation).SetElementName("activation");
                    cm.MapProperty(minion => minion.Connected).SetElementName("connected");
                    cm.MapProperty(minion => minion.Grains).SetElementName("grains");
                    cm.MapProperty(minion => minion.Status).SetElementName("status");
                    cm.MapProperty(minion => minion.SysApi).SetElementName("sysapi");
                    cm.MapProperty(minion => minion.Packages).SetElementName("packages");
                    cm.MapProperty(minion => minion.Feeds).SetElementName("feeds");
                    cm.MapProperty(minion => minion.Keywords).SetElementName("keywords");
                    cm.MapProperty(minion => minion.Properties).SetElementName("properties");
                    cm.MapProperty(minion => minion.Groups).SetElementName("groups");
                    cm.MapProperty(minion => minion.Workspace).SetElementName("workspace");
                    cm.MapProperty(minion => minion.OrgId).SetElementName("org_id");
                    // The "__internals__" element holds the MinionInternalProperties object, whose
                    // own map is registered further down.
                    cm.MapProperty(minion => minion.Internals).SetElementName("__internals__");
                    // Stored as a BSON DateTime, which is UTC. With DateTimeKind.Local the value
                    // is converted to the machine's local time on read, so results depend on the
                    // server's time zone.
                    cm.GetMemberMap(minion => minion.CreatedTimestamp).SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    cm.GetMemberMap(minion => minion.LastUpdatedTimestamp).SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                    // Marks MinionEntry as the root of its class hierarchy, which affects how the
                    // driver writes the type discriminator for any subclasses.
                    cm.SetIsRootClass(true);
                });

                BsonClassMap.RegisterClassMap<MinionBaseTimestampProperty>(cm =>
                {
                    cm.MapProperty(property => property.LastUpdatedTimestamp).SetElementName("last_updated_timestamp");
                    // Uses the same local-time conversion as the entry's own timestamps, so nested
                    // and top-level times are compared in one kind.
                    cm.GetMemberMap(property => property.LastUpdatedTimestamp).SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                });

                BsonClassMap.RegisterClassMap<MinionActivation>(cm =>
                {
                    cm.MapProperty(activation => activation.Data).SetElementName("data");
                });

                BsonClassMap.RegisterClassMap<MinionActivationData>(cm =>
                {
                    cm.MapProperty(activation => activation.LicenseVersion).SetElementName("license_version");
                    cm.MapProperty(activation => activation.LicenseName).SetElementName("license_name");
                    cm.MapProperty(activation => activation.Activated).SetElementName("activated");
                });

                BsonClassMap.RegisterClassMap<MinionConnection>(cm =>
                {
                    cm.MapProperty(connection => connection.Data).SetElementName("data");
                    cm.MapProperty(connection => connection.LastPresentTimestamp).SetElementName("last_present_timestamp");
                    // LastPresentTimestamp gets the same local-time DateTime serializer as the
                    // other timestamps.
                    cm.GetMemberMap(property => property.LastPresentTimestamp).SetSerializer(new DateTimeSerializer(DateTimeKind.Local, BsonType.DateTime));
                });

                BsonClassMap.RegisterClassMap<MinionConnectionData>(cm =>
                {
                    cm.MapProperty(connection => connection.State).SetElementName("state");
                    // An EnumSerializer built without a representation stores MinionState in its
                    // default form, which is the numeric value. Reordering the enum members would
                    // change how existing documents are read.
                    cm.GetMemberMap(connection => connection.State).SetSerializer(new EnumSerializer<MinionState>());
                });

                BsonClassMap.RegisterClassMap<MinionDictionaryDataProperty>(cm =>
                {
                    cm.MapProperty(property => property.Data).SetElementName("data");
                });

                BsonClassMap.RegisterClassMap<MinionPackagesDataProperty>(cm =>
                {
                    cm.MapProperty(property => property.Data).SetElementName("data");
                    // "packageVersions" is the exact stored element name. Changing its spelling
                    // would leave existing documents unmatched.
                    cm.MapProperty(property => property.PackageVersions).SetElementName("packageVersions");
                    // PackageVersions is written by the custom PackageVersionsSerializer instead
                    // of the driver's default serializer for its type.
                    cm.GetMemberMap(property => property.PackageVersions).SetSerializer(new PackageVersionsSerializer());
                });

                BsonClassMap.RegisterClassMap<MinionObjectListDataProperty>(cm =>
                {
                    cm.MapProperty(property => property.Data).SetElementName("data");
                });

                BsonClassMap.RegisterClassMap<MinionProperties>(cm =>
                {
                    cm.MapProperty(properties => properties.Data).SetElementName("data");
                });

                BsonClassMap.RegisterClassMap<MinionStringListDataProperty>(cm =>
                {
                    cm.MapProperty(property => property.Data).SetElementName("data");
                });

                BsonClassMap.RegisterClassMap<MinionInternalProperties>(cm =>
                {
                    // No element name is set here, so the stored names come from the active
                    // conventions, which by default use the property name as written.
                    cm.MapProperty(property => property.HttpCredentialsStatus);
                    cm.MapProperty(property => property.HttpCredentialsStatusUpdatedTimestamp);
                    cm.MapProperty(property => property.PillarConfiguration);
                });

                BsonClassMap.RegisterClassMap<PillarConfigurationEntry>(cm =>
                {
                    cm.MapProperty(property => property.MinionWorkspace);
                    cm.MapProperty(property => property.ServerCertificate);
                    cm.MapProperty(property => property.ServerUri);
                    cm.MapProperty(property => property.UriIsOverridden);
                });

                // The provider is global to BsonSerializer, not tied to any one class map. Keeping
                // it inside the guard means it is added only once.
                BsonSerializer.RegisterSerializationProvider(new StringKeyedDictionarySerializerProvider());

                // VersionGroup maps both groups under their property names, the same as the
                // internal property maps above.
                BsonClassMap.RegisterClassMap<VersionGroup>(cm =>
                {
                    cm.MapProperty(properties => properties.DigitGroup);
                    cm.MapProperty(properties => properties.NonDigitGroup);
                });
            }
        }
    }
}
