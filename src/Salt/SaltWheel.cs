/*
 * Carries a function name with its positional and keyword arguments as settable, unvalidated
 * properties.
 */
using System.Collections.Generic;
namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltWheel
    {
        public string Fun { get; set; }

        public List<object> Arg { get; set; }

        public Dictionary<string, object> KeywordArgs { get; set; }
    }
}
