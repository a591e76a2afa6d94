/*
 * Contract for turning string data into encrypted text and back.
 */
using System.Security.Cryptography;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    public interface ISystemsManagementEncryptionProvider
    {
        string Decrypt(string data);

        string Encrypt(string data);
    }
}
