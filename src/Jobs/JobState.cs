/*
 * Job states, each given an upper-case wire name by EnumMember. Canceled, Failed and Succeeded
 * have values of zero or below; OutOfQueue, InQueue and InProgress are positive.
 */
using System.Runtime.Serialization;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    public enum JobState
    {
        [EnumMember(Value = "CANCELED")]
        Canceled = -2,

        [EnumMember(Value = "FAILED")]
        Failed = -1,

        [EnumMember(Value = "SUCCEEDED")]
        Succeeded = 0,

        [EnumMember(Value = "OUTOFQUEUE")]
        OutOfQueue = 1,

        [EnumMember(Value = "INQUEUE")]
        InQueue = 2,

        [EnumMember(Value = "INPROGRESS")]
        InProgress = 3,

    }
}
