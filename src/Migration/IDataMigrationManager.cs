/*
 * Interface exposing only the LatestVersion number. The attribute suppresses the empty-interface
 * analyzer rule, with the justification that it is a marker interface.
 */
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    [SuppressMessage("Design", "CA1040:Avoid empty interfaces", Justification = "This is a marker interface")]
    public interface IDataMigrationManager
    {
        int LatestVersion { get; }
    }
}
