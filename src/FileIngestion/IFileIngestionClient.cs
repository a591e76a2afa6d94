/*
 * Contract for uploading string data under an org and API key, with a settable base address.
 */
using System;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.FileIngestion
{
    public interface IFileIngestionClient
    {
        Uri BaseAddress { get; set; }

        Task<string> UploadFile(string orgId, string apiKey, string data);
    }
}
