using Jobs = NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Net.Http;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    /// <summary>
    /// A salt client interface.
    /// </summary>
    public interface ISaltClient : IDisposable
    {
        /// <summary>
        /// Executes the specified job with salt on the relevant minions.
        /// </summary>
        Task ExecuteJobAsync(Jobs.JobEntry job);

        /// <summary>
        /// <para>Calls Salt Wheel function and returns it's result as a dictionary from minion id on wthee minion success</para>
        /// For example: executeWheelAsync(new SaltWheel("test.ping"));
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="wheel">The wheel to be executed</param>
        /// <returns>A task with wheel result on completion</returns>
        Task<WheelResultData> ExecuteWheelAsync(string orgId, SaltWheel wheel);

        /// <summary>
        /// Fetches the lists of minions that the salt master knows about.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        Task<SaltKeysResult> GetSaltKeysAsync(string orgId);

        /// <summary>
        /// Fetches the lists of minions that the salt master knows about.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        Task<SaltKeysResultDetailed> GetSaltKeysDetailedAsync(string orgId);

        /// <summary>
        /// Calls salt to manage authorization of minion keys, given a list of <see cref="MinionKeyActionRequestModel"/> objects
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="authorizedKeyActions">The list of minion key and action between accept, reject or delete</param>
        /// <returns>Map from every key in authorizedKeyActions to the changes result (result of success on failure)</returns>
        Task<MinionKeyActionResponseModel> ManageKeysAsync(string orgId, IEnumerable<MinionKeyActionRequestModel> authorizedKeyActions);

        /// <summary>
        /// Generates new paired keys for a minion.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The minion Id to generate the keypair for</param>
        /// <returns>The private and public key</returns>
        Task<(string privateKey, string publicKey)> GenerateApprovedKeys(string orgId, string minionId);

        /// <summary>
        /// Validate RabbitMQ credentials for an Org/Minion. If credentials do not exist it will create a new pair and store it in DB.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The minion Id to generate the keypair for</param>
        /// <returns>A dictionary of computed rabbitmq credentials to be added into pillars and minion RabbitMQ configuration</returns>
        Task<WheelResultData> ValidateOrCreateRabbitMQCredentials(string orgId, string minionId);

        /// <summary>
        /// The URL of the salt API that is used for sending HTTP requests with options
        /// </summary>
        string SaltApiBaseAddress { get; }

        /// <summary>
        /// The URL used for creating a new salt run on the server
        /// </summary>
        System.Uri SaltApiRunUrl { get; }

        /// <summary>
        /// The URL used for getting minion keys from the salt API
        /// </summary>
        System.Uri SaltApiKeysUrl { get; }

        /// <summary>
        /// Writes HTTP credentials to minion.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="fileContent">Content to be in file</param>
        /// <param name="fileName">Name of the file</param>
        Task<WheelResultData> WriteHttpCredentials(string orgId, string fileContent, string fileName);

        /// <summary>
        /// Deletes the minions saltData from salt . This includes all of the keys and the minion id
        /// from salt.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minions">The list of minion Ids to remove from salt</param>
        Task DeleteMinionsSaltData(string orgId, IEnumerable<string> minions);

        /// <summary>
        /// Gets the Salt master's fingerprint via a wheel call to key.finger.
        /// </summary>
        Task<string> GetSaltMasterFingerprint(string orgId);

        /// <summary>
        /// Gets the authentication token for the salt API
        /// </summary>
        /// <returns> Authentification token for accessing salt data</returns>
        Task<string> GetToken();

        /// <summary>
        /// Creates a new request for the Salt API with the specified data in the payload
        /// </summary>
        /// <param name="saltApiRequestData">An object containing key value pairs that will be in the payload</param>
        /// <returns>A StringContent object that represents the HTTP request that was created</returns>
        StringContent CreateSaltApiRequest(IDictionary<string, object> saltApiRequestData);
    }
}
