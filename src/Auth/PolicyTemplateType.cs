/*
 * Kinds of policy template, User or Service, used to filter template lookups.
 */
using System.Net.Http;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Auth
{
    public enum PolicyTemplateType
    {
        User,
        Service
    };
}
