// Stand-in for the ThingSpeak service, for machines that can't reach it: a small HTTP service on
// HttpListener, bound to 127.0.0.1 on a free port, that does the work of the two requests the SellaNia
// client sends, update and talkbacks/{id}/commands/execute, and no others. Channels, TalkBacks and their
// queued commands are set up by calling this class. Point the client at Url through THINGSPEAK_URL.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class ThingSpeakServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, List<Dictionary<string, string>>> _channels =
            new Dictionary<string, List<Dictionary<string, string>>>();
        private readonly Dictionary<string, (string ApiKey, Queue<string> Commands)> _talkBacks =
            new Dictionary<string, (string ApiKey, Queue<string> Commands)>();

        public ThingSpeakServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>
        /// Adds a channel with this write key; the list returned holds the entries posted to it, each
        /// with the fields it was given.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<string, string>> AddChannel(string writeKey)
        {
            lock (_channels)
            {
                var entries = new List<Dictionary<string, string>>();
                _channels[writeKey] = entries;
                return entries;
            }
        }

        public void AddTalkBack(string talkBackId, string apiKey)
        {
            lock (_channels)
            {
                _talkBacks[talkBackId] = (apiKey, new Queue<string>());
            }
        }

        public void QueueCommand(string talkBackId, string command)
        {
            lock (_channels)
            {
                _talkBacks[talkBackId].Commands.Enqueue(command);
            }
        }

        public void Dispose() => _listener.Close();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }

                var (status, body) = Answer(context.Request.Url.AbsolutePath.Trim('/').Split('/'), context.Request.QueryString);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int Status, string Body) Answer(string[] path, NameValueCollection query)
        {
            lock (_channels)
            {
                if (path is ["update"])
                {
                    // An unknown write key is answered with entry id 0, as the service does.
                    if (!_channels.TryGetValue(query["key"] ?? "", out var entries))
                    {
                        return (200, "0");
                    }

                    var entry = new Dictionary<string, string>();
                    for (var field = 1; field <= 8; field++)
                    {
                        if (query["field" + field] is string value)
                        {
                            entry["field" + field] = value;
                        }
                    }
                    entries.Add(entry);
                    return (200, entries.Count.ToString());
                }

                if (path is ["talkbacks", var talkBackId, "commands", "execute"])
                {
                    if (!_talkBacks.TryGetValue(Uri.UnescapeDataString(talkBackId), out var talkBack) || talkBack.ApiKey != query["api_key"])
                    {
                        return (401, "");
                    }
                    return (200, talkBack.Commands.Count > 0 ? talkBack.Commands.Dequeue() : "");
                }

                return (404, "");
            }
        }
    }
}
