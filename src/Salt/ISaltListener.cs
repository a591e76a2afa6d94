using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using System;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    /// <summary>
    /// An interface that has an event which is fired and a method for calling when new Event Received the master event bus.
    /// </summary>
    public interface ISaltListener : IDisposable
    {
        /// <summary>
        /// Is true if if the Salt instance was able to connect in SalController Constructor otherwise false
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Listens for events from Salt and sends them to adaptor by calling its 'OnEvent' function.
        /// </summary>
        Task ListenForEvents();

        /// <summary>
        /// Event that is called when a connection is established with salt.
        /// </summary>
        event AsyncEventHandler<EventArgs> Connected;

        /// <summary>
        /// Event that is fired when a job is completed and minions results are available.
        /// </summary>
        event AsyncEventHandler<JobCompletedEventArgs> JobCompleted;

        /// <summary>
        /// Event that fires when the results of a job are sent regardless of whether the minion has completed
        /// running the job.
        /// </summary>
        event AsyncEventHandler<JobProgressEventArgs> JobProgress;

        /// <summary>
        /// Event that fires when minions have pinged the salt master.
        /// </summary>
        event AsyncEventHandler<MinionsPresentEventArgs> MinionsPresent;

        /// <summary>
        /// Event that fires when minions have disconnected from the master.
        /// </summary>
        event AsyncEventHandler<MinionsDisconnectedEventArgs> MinionsDisconnected;

        /// <summary>
        /// Event that fires when package information from minions has changed.
        /// </summary>
        event AsyncEventHandler<PackagesChangedEventArgs> PackagesChanged;

        /// <summary>
        /// Event that fires when feed information from minions has changed.
        /// </summary>
        event AsyncEventHandler<FeedsChangedEventArgs> FeedsChanged;

        /// <summary>
        /// Event that fires when grain information from minions has changed.
        /// </summary>
        event AsyncEventHandler<GrainsChangedEventArgs> GrainsChanged;

        /// <summary>
        /// Event that fires when status information from minions has changed.
        /// </summary>
        event AsyncEventHandler<StatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Event that fires when system api information from minions has changed.
        /// </summary>
        event AsyncEventHandler<SysapiInfoChangedEventArgs> SysapiInfoChanged;
    }
}
