/*
 * Pairs a dictionary of property values with the update option to apply to them. Both are set once
 * at construction and exposed read-only.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class DictionaryPropertyUpdater
    {
        public Dictionary<string, object> Items { get; }

        public PropertiesUpdateOption UpdateOptions { get; }

        public DictionaryPropertyUpdater(Dictionary<string, object> items, PropertiesUpdateOption updateOptions)
        {
            Items = items;
            UpdateOptions = updateOptions;
        }
    }
}
