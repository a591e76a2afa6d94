/*
 * Immutable result holding the credentials used, the returned MinionInfoModel and an integer
 * status code; the constructor stores each argument unchanged, including nulls.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionInfoResult
    {
        public MinionInfoResult(MinionCredentials credentials, MinionInfoModel minionInfo, int statusCode)
        {
            Credentials = credentials;
            MinionInfo = minionInfo;
            StatusCode = statusCode;
        }

        public MinionCredentials Credentials { get; }

        public MinionInfoModel MinionInfo { get; }

        public int StatusCode { get; }
    }
}
