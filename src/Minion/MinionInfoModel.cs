/*
 * Flat record of one minion's identifying details. It holds hostname, IP address, master, model
 * name and number, serial number, vendor, OS family and release, CPU architecture, device class
 * and version as strings, plus comments and a last-updated timestamp.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionInfoModel
    {
        public string Comments { get; set; }
        public string CpuArch { get; set; }
        public string DeviceClass { get; set; }
        public string Hostname { get; set; }
        public string IpAddress { get; set; }
        public DateTime LastUpdatedTimestamp { get; set; }
        public string Master { get; set; }
        public string MinionId { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string OsFamily { get; set; }
        public string OsRelease { get; set; }
        public string SerialNumber { get; set; }
        public string VendorName { get; set; }
        public string Version { get; set; }
    }
}
