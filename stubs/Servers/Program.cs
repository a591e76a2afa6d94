// Stand-in servers for what the library talks to over HTTP and cannot be had here: salt-api (the
// remote-execution master's REST API, a plain stand-in keeping its own small state of keys, jobs,
// pillar files and events), the events service, the licence service (which never grants a
// licence), file ingestion and the auth service's keys and policies. All are served at once:
//   dotnet run --project stubs/Servers -- --urls http://127.0.0.1:8000 [--minions a,b]
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Servers
{
    public static class StubServers
    {
        /// <summary>
        /// The salt-api login the stand-in accepts unless --salt-user, --salt-password and
        /// --salt-eauth say otherwise.
        /// </summary>
        public const string DefaultUser = "salt";
        public const string DefaultPassword = "salt";
        public const string DefaultEauth = "pam";

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var config = app.Configuration;
            var events = new EventHub();
            var salt = new SaltApi(events, config["salt-user"] ?? DefaultUser, config["salt-password"] ?? DefaultPassword, config["salt-eauth"] ?? DefaultEauth);
            foreach (var minion in (config["minions"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                salt.AddPendingKey(minion);
            }

            salt.Map(app);
            WebServices.Map(app, events);
            return app;
        }

        public static void Main(string[] args)
        {
            var app = Create(args);
            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Stand-in servers listening on {string.Join(", ", app.Urls)}"));
            app.Run();
        }
    }
}
