using System;
using NationalInstruments.SystemLink.Logging;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    /// <summary>
    /// Holds context needed to communicate with Salt and many of its sub-objects.
    /// <para>
    /// Allows us to get an instance of a localized root logger and a Salt Client and Listener all
    /// through calling a single dependency injected instance of type ISaltClientContext.
    /// </para>
    /// </summary>
    public interface ISaltClientContext : IDisposable
    {
        /// <summary>
        /// We use a localized root logger so that any components relying on the logger
        /// will have the correlation id contained in it
        /// </summary>
        ILogger Logger { get; }

        /// <summary>
        /// Client for communicating with Salt so we can send commands to our minions with an ISaltClient.
        /// </summary>
        ISaltClient Client { get; }
        
        /// <summary>
        /// Listener for recieving and handling events that were triggered by Salt.
        /// </summary>
        ISaltListener Listener { get; }
        
        /// <summary>
        /// Gives us the unit of time used for sending messages with the client.
        /// </summary>
        TimeSpan SecondUnit { get; }

        /// <summary>
        /// Gets the Salt user that is used for authentication.
        /// </summary>
        string SaltUser { get; }
    }
}
