// One flow through the library, wired as a service would wire it: two systems are registered in a
// workspace, their keys accepted, one job stored and dispatched to both through salt-api, each
// return taken from the event stream into the jobs store, then the systems and jobs are printed.
// Start the stand-in servers first (see README.md); the salt-api address is the first argument.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Skyline.DataStore;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.Infrastructure;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;
using NationalInstruments.SystemsManagementService.Infrastructure.Model;
using NationalInstruments.SystemsManagementService.Infrastructure.Salt;

// The salt-api address comes from the first argument, or a local default when none is given; `new
// Uri` throws on a malformed argument. ExampleSettings later splits it into host, port and scheme.
var saltApi = new Uri(args.FirstOrDefault() ?? "http://127.0.0.1:8000");
var settings = new ExampleSettings(saltApi);
var logger = new ConsoleLogger(settings.LogLevel);
const string org = "example-org";
const string workspace = "ws-lab";
var systems = new[] { "sys-1", "sys-2" };

// One data context backs both stores. The unique index on minion_id is created before any system
// is added to the systems collection.
var context = new MongoDataContext(new DataStoreConnectionSettings(settings.MongoConnectionString));
context.Database.CreateUniqueIndex(settings.MongoSystemsCollection, "minion_id");
var minions = new MinionsDataStore(new MongoDataProvider<MinionEntry>(context, settings.MongoSystemsCollection, new MinionsBsonDataModelRegistrar()));
var jobs = new JobsDataStore(new MongoDataProvider<JobEntry>(context, settings.MongoJobsCollection, new JobsBsonDataModelRegistrar()));
// The client is built with the one workspace that both systems are registered in below, so its id
// must match `workspace`.
var userServices = new InProcessUserServicesClient(org, new[] { new WorkspaceResponse(workspace, "Lab", true) });
var saltSettings = new SaltSettings(settings.SaltApiUser, settings.SaltApiPassword, settings.SaltApiExternalAuth, settings.SaltApiSecure,
    settings.SaltApiHost, settings.SaltApiPort, settings.SaltExponentialBackOffRetry);
// Using declarations are disposed in reverse order at the end of the program, so the listener is
// disposed before the salt client it was given.
using var salt = new SaltClient(saltSettings, logger);
using var listener = new SSESaltListener(saltSettings, logger, salt, userServices, settings);

// These two sources are signals: `connected` for the event stream being open, and `completed` for
// every dispatched job having returned.
var connected = new TaskCompletionSource();
var completed = new TaskCompletionSource();
// TrySetResult rather than SetResult, so a second Connected event does not throw on an already
// completed source.
listener.Connected += (sender, e) => Task.FromResult(connected.TrySetResult());
// Each return is stored as it arrives. The run finishes once no job is still in progress;
// TrySetResult lets several late returns each find zero without throwing.
listener.JobCompleted += async (sender, e) =>
{
    // A job fails if any of its Success flags is false; for example, [true, false] gives Failed.
    // An empty list gives Succeeded, because All is true on no elements.
    var state = e.JobResult.Success.All(success => success) ? JobState.Succeeded : JobState.Failed;
    await jobs.MarkJobAsCompleted(e.JobResult, state);
    if ((await jobs.GetJobs(JobState.InProgress)).Count() == 0)
    {
        completed.TrySetResult();
    }
};
// Both handlers are attached before listening starts, so an early Connected or JobCompleted event
// is not missed.
await listener.ListenForEvents();
// WaitAsync throws a TimeoutException if the stream has not connected within 10 seconds, which
// ends the program before anything is registered.
await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

await minions.AddMinionsInApprovedState(org, systems.Select(id => new MinionWorkspacePair(id, workspace)));
Console.WriteLine($"Registered {string.Join(", ", systems)} in workspace {workspace}");
var keys = await salt.ManageKeysAsync(org, systems.Select(id => new MinionKeyActionRequestModel { Id = id, Action = ManageKeysAction.Accept }));
Console.WriteLine($"Accepted keys: {string.Join(", ", keys.ActivateAcceptSucceededIds)}; failed: {keys.FailedIds.Count()}");

// One job id is shared by every entry, built from UTC time down to millionths of a second: 20
// digits with no separators.
var jid = DateTime.UtcNow.ToString("yyyyMMddHHmmssffffff");
// There is one entry per system, all with the same Jid. Each entry's Config targets both systems,
// with the single function test.ping and one empty argument list for it.
var entries = systems.Select(id => new JobEntry
{
    Id = id,
    Jid = jid,
    State = JobState.InQueue,
    Metadata = new Dictionary<string, object> { { "orgId", org }, { "queued", true } },
    Config = new JobConfigurationEntry { Tgt = systems.ToList(), Fun = new List<string> { "test.ping" }, Arg = new List<List<object>> { new List<object>() } },
}).ToList();
// Every entry is marked in progress before dispatch. Otherwise the completion handler could count
// zero in-progress jobs after the first return and finish early.
await jobs.InsertJobs(entries);
foreach (var entry in entries)
{
    await jobs.SetJobDispatchTimestamp(entry);
    await jobs.UpdateJobState(entry, JobState.InProgress);
}

// Only the first entry is sent. Its Config already targets both systems, so one salt job reaches
// both, and each system's return is matched to its own stored entry.
await salt.ExecuteJobAsync(entries[0]);
Console.WriteLine($"Dispatched job {jid} (test.ping) to {string.Join(", ", systems)}");
// This throws a TimeoutException unless every return arrives within 10 seconds.
await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

// The single statement names actions matching system:Read*, any resource, and only the example
// workspace.
var readWorkspace = new[] { new AuthPolicy(new[] { new AuthStatement(new[] { "system:Read*" }, new[] { "*" }, workspace) }) };
Console.WriteLine("Systems:");
// The projection is a dynamic LINQ string, so each result has only Id, Workspace and Connected and
// must be read through `dynamic`.
foreach (dynamic system in await minions.QueryMinions(org, readWorkspace, new Query { Projection = "new(Id, Workspace, Connected)", OrderBy = "Id" }))
{
    Console.WriteLine($"  {system.Id}  workspace {system.Workspace}  {system.Connected.Data.State}");
}

Console.WriteLine("Jobs:");
// Jobs are sorted by system id, so sys-1 prints before sys-2 whatever order the store returns them
// in.
foreach (var job in (await jobs.GetJobs(org, jid, null, null, systems, 0, 0)).OrderBy(job => job.Id))
{
    Console.WriteLine($"  {job.Jid} on {job.Id}: {job.State}, returned {job.Result.Return.Serialize()}");
}

/// <summary>
/// The service's settings, which the caller provides: here fixed values and the salt-api address.
/// </summary>
internal class ExampleSettings : ISettingsProvider
{
    public ExampleSettings(Uri saltApi)
    {
        SaltApiHost = saltApi.Host;
        SaltApiPort = saltApi.Port;
        SaltApiSecure = saltApi.Scheme == Uri.UriSchemeHttps;
    }

    public SystemLinkEnvironment Env => SystemLinkEnvironment.Default;
    public string ApplicationDataDirectory => ".";
    public string BindingAddress => "127.0.0.1";
    public int Port => 0;
    public Uri UserServicesUri => null;
    public string WhitelistedApiKey => "example-key";
    public Uri LicenseServiceUri => null;
    public Uri FileIngestionServiceUri => null;
    public Uri SystemsManagementEventServiceUri => null;
    public string WebServerConfigurationDirectory => ".";
    /// <summary>
    /// The database name is taken from the connection string's path, here systems-example.
    /// </summary>
    public string MongoConnectionString => "mongodb://127.0.0.1/systems-example";
    public string MongoSystemsCollection => "systems";
    public string MongoJobsCollection => "jobs";
    public string MongoGroupsCollection => "groups";
    public string MongoVersionCollection => "version";
    public string SaltApiUser => "salt";
    public string SaltApiPassword => "salt";
    public string SaltApiExternalAuth => "pam";
    public bool SaltApiSecure { get; }
    public string SaltApiHost { get; }
    public int SaltApiPort { get; }
    public int SaltBatchSize => 100;
    public Uri PillarOverriddenUri => null;
    public string PillarOverriddenCertificate => null;
    public LogLevel LogLevel => LogLevel.Warning;
    public string AmqpHost => null;
    public string AmqpPort => null;
    public string AmqpExchange => null;
    public string AmqpUser => null;
    public string AmqpPassword => null;
    public string AmqpCertificatePath => null;
    public string AmqpUseTls => null;
    public string AmqpTlsServerName => null;
    public int SchedulerPollingIntervalMs => 1000;
    public int EventsRetrievalPollingIntervalMs => 1000;
    public int SaltApiConnectionCheckerPollingIntervalMs => 1000;
    public bool SaltExponentialBackOffRetry => false;
    public string DataProtectionAesKey => null;
    /// <summary>
    /// These fixed values keep the example to the one flow above: migrations are off, and salt
    /// events come from salt-api's own stream rather than the events service.
    /// </summary>
    public bool DisableMigrations => true;
    public int JobsLifetimeInDays => 30;
    public int JobsCleanUpPollingIntervalSeconds => 3600;
    public int OnConnectJobExecutionDelayMs => 0;
    public int ShutdownDelayPeriodMs => 0;
    public bool SaltUseEventsService => false;
}
