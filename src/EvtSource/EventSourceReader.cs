using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.EvtSource
{
    public class EventSourceMessageEventArgs : EventArgs
    {
        public EventSourceMessageEventArgs(string message)
        {
            Message = message;
        }

        /// <summary>
        /// The data text of one server-sent event, its data lines joined with line feeds.
        /// </summary>
        public string Message { get; }
    }

    public class DisconnectEventArgs : EventArgs
    {
        public DisconnectEventArgs(Exception exception)
        {
            Exception = exception;
        }

        /// <summary>
        /// Why the stream dropped; null when the server closed it.
        /// </summary>
        public Exception Exception { get; }
    }

    /// <summary>
    /// Reads a server-sent-events stream in the background once started, raising MessageReceived
    /// for each event and Disconnected once when the stream drops. Disposing stops reading
    /// without raising Disconnected.
    /// </summary>
    public class EventSourceReader : IDisposable
    {
        private readonly Uri _uri;
        private readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public EventSourceReader(Uri uri)
        {
            _uri = uri;
        }

        public event EventHandler<EventSourceMessageEventArgs> MessageReceived;

        public event EventHandler<DisconnectEventArgs> Disconnected;

        public EventSourceReader Start()
        {
            Task.Run(ReadStream);
            return this;
        }

        private async Task ReadStream()
        {
            Exception error = null;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, _uri);
                request.Headers.Accept.ParseAdd("text/event-stream");
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cancellation.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(_cancellation.Token).ConfigureAwait(false));
                var data = new StringBuilder();
                string line;
                while ((line = await reader.ReadLineAsync(_cancellation.Token).ConfigureAwait(false)) != null)
                {
                    if (line.Length == 0)
                    {
                        if (data.Length > 0)
                        {
                            MessageReceived?.Invoke(this, new EventSourceMessageEventArgs(data.ToString()));
                            data.Clear();
                        }
                    }
                    else if (line.StartsWith("data:", StringComparison.Ordinal))
                    {
                        // One space after the colon belongs to the field syntax, not the data.
                        var value = line.Substring(5);
                        data.Append(data.Length > 0 ? "\n" : string.Empty).Append(value.StartsWith(' ') ? value.Substring(1) : value);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (!_cancellation.IsCancellationRequested)
            {
                Disconnected?.Invoke(this, new DisconnectEventArgs(error));
            }
        }

        public void Dispose()
        {
            if (!_cancellation.IsCancellationRequested)
            {
                _cancellation.Cancel();
                _httpClient.Dispose();
            }
        }
    }
}
