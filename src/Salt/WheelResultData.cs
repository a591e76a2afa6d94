/*
 * Settable result record holding a job id, an untyped return value, a success flag and a
 * timestamp.
 */
using System;
namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class WheelResultData
    {
        public string Jid { get; set; }

        public object Return { get; set; }

        public bool Success { get; set; }
        
        public DateTime Timestamp { get; set; }
    }
}
