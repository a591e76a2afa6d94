/*
 * Defines an integer error code constant, visible only inside this assembly.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Errors
{
    internal class SaltError
    {
        public const int SaltAuthenticationFailed = -254002;
    }
}
