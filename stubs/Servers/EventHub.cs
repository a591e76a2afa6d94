// Part of the stand-in servers: the events that salt-api publishes, fanned out to every open
// /events stream and queued per org for the events service until acknowledged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Servers
{
    public class EventHub
    {
        private readonly object _lock = new object();
        private readonly List<Channel<string>> _streams = new List<Channel<string>>();
        private readonly List<JsonObject> _queued = new List<JsonObject>();

        public Channel<string> OpenStream()
        {
            var stream = Channel.CreateUnbounded<string>();
            lock (_lock)
            {
                _streams.Add(stream);
            }

            return stream;
        }

        public void CloseStream(Channel<string> stream)
        {
            lock (_lock)
            {
                _streams.Remove(stream);
            }
        }

        /// <summary>
        /// Ends every open stream, as when the master restarts.
        /// </summary>
        public void DropStreams()
        {
            lock (_lock)
            {
                _streams.ForEach(stream => stream.Writer.TryComplete());
                _streams.Clear();
            }
        }

        public void Publish(string orgId, string tag, JsonObject data)
        {
            var message = new JsonObject { ["tag"] = tag, ["data"] = data }.ToJsonString();
            lock (_lock)
            {
                _streams.ForEach(stream => stream.Writer.TryWrite(message));
                _queued.Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["orgId"] = orgId,
                    ["name"] = tag,
                    ["data"] = data.ToJsonString(),
                });
            }
        }

        public JsonArray Retrieve(string orgId, int maxBatchSize)
        {
            lock (_lock)
            {
                return new JsonArray(_queued.Where(e => (string)e["orgId"] == orgId).Take(Math.Max(0, maxBatchSize))
                    .Select(e => (JsonNode)e.DeepClone()).ToArray());
            }
        }

        public bool Acknowledge(string orgId, string id)
        {
            lock (_lock)
            {
                return _queued.RemoveAll(e => (string)e["id"] == id && (string)e["orgId"] == orgId) > 0;
            }
        }
    }
}
