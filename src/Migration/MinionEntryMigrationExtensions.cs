/*
 * Converts stored minion records from the V0 shape to the V1 shape. ToMinionEntryV1 copies the
 * scalar fields and wraps activation and connection data in V1 objects. It passes each optional
 * sub-property to one of the converters below, and each of those returns null for null input.
 * Keywords and Properties have no timestamp of their own in V0, so they take the entry's
 * LastUpdatedTimestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using V0 = NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0;
using V1 = NationalInstruments.SystemsManagementService.Infrastructure.Minion;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    public static class MinionEntryMigrationExtensions
    {
        public static V1.MinionEntry ToMinionEntryV1(this V0.MinionEntry minion)
        {
            object alias = null;
            // The alias comes from the "localhost" grain. If Grains or its Data is null, or the
            // key is absent, alias stays null and later becomes an empty string.
            minion.Grains?.Data?.TryGetValue("localhost", out alias);

            V1.MinionActivation activationData = null;

            // A V1 entry with no activation keeps Activation null. A missing license yields null
            // LicenseName and LicenseVersion rather than an error.
            if (minion.Activation != null)
            {
                activationData = new V1.MinionActivation
                {
                    LastUpdatedTimestamp = minion.Activation.LastUpdatedTimestamp,
                    Data = new V1.MinionActivationData
                    {
                        Activated = minion.Activation.Activated,
                        LicenseName = minion.Activation.License?.Name,
                        LicenseVersion = minion.Activation.License?.Version
                    }
                };
            }

            // Connected is read without a null check, so every V0 entry must carry it. The State
            // cast keeps the underlying numeric value, so V0 and V1 states match by number, not by
            // name.
            return new V1.MinionEntry
            {
                Id = minion.Id,
                Groups = minion.Groups?.ToMinionStringListDataPropertyV1(),
                LastUpdatedTimestamp = minion.LastUpdatedTimestamp,
                Alias = alias?.ToString() ?? string.Empty,
                Activation = activationData,
                Connected = new V1.MinionConnection
                {
                    LastUpdatedTimestamp = minion.Connected.LastUpdateTimestamp,
                    Data = new V1.MinionConnectionData
                    {
                        State = (V1.MinionState)minion.Connected.State
                    }
                },
                CreatedTimestamp = minion.CreatedTimestamp,
                Feeds = minion.Feeds?.ToMinionDictionaryDataPropertyV1(),
                Grains = minion.Grains?.ToMinionDictionaryDataPropertyV1(),
                Keywords = new V1.MinionStringListDataProperty
                {
                    LastUpdatedTimestamp = minion.LastUpdatedTimestamp,
                    Data = minion.Keywords ?? new List<string>()
                },
                Packages = minion.Packages?.ToMinionPackagesDataPropertyV1(),
                Properties = new V1.MinionProperties
                {
                    LastUpdatedTimestamp = minion.LastUpdatedTimestamp,
                    Data = minion.Properties ?? new Dictionary<string, string>()
                },
                SysApi = minion.SysApi?.ToMinionObjectListDataPropertyV1()
            };
        }

        public static V1.MinionStringListDataProperty ToMinionStringListDataPropertyV1(this V0.MinionStringListDataProperty property)
        {
            // Data is assigned by reference, so the V1 property and the V0 source share the same
            // list.
            return property == null ? null : new V1.MinionStringListDataProperty
            {
                Data = property.Data,
                LastUpdatedTimestamp = property.LastUpdatedTimestamp
            };
        }

        public static V1.MinionDictionaryDataProperty ToMinionDictionaryDataPropertyV1(this V0.MinionDictionaryDataProperty property)
        {
            return property == null ? null : new V1.MinionDictionaryDataProperty
            {
                Data = property.Data,
                LastUpdatedTimestamp = property.LastUpdatedTimestamp
            };
        }

        public static V1.MinionPackagesDataProperty ToMinionPackagesDataPropertyV1(this V0.MinionDictionaryDataProperty property)
        {
            // Every package value must be an IDictionary<string, object>, or the cast throws. For
            // example, {"pkg": {"version": "1.0"}} becomes a new outer dictionary holding a new
            // inner dictionary with the same entries, while the inner values themselves are
            // shared.
            return property == null ? null : new V1.MinionPackagesDataProperty
            {
                // Create new dictionaries.
                Data = property.Data.ToDictionary(kvp => kvp.Key, kvp => new Dictionary<string, object>((IDictionary<string, object>)kvp.Value)),
                LastUpdatedTimestamp = property.LastUpdatedTimestamp
            };
        }

        public static V1.MinionObjectListDataProperty ToMinionObjectListDataPropertyV1(this V0.MinionObjectListDataProperty property)
        {
            return property == null ? null : new V1.MinionObjectListDataProperty
            {
                Data = property.Data,
                LastUpdatedTimestamp = property.LastUpdatedTimestamp
            };
        }
    }

    /// <summary>
    /// Pairs a minion Id with package data in the nested dictionary shape that
    /// ToMinionPackagesDataPropertyV1 produces.
    /// </summary>
    internal class MinionPackagesEntry
    {
        public string Id { get; set; }
        public Dictionary<string, Dictionary<string, object>> Packages { get; set; }
    }
}
