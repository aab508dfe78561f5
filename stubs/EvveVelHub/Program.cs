// Stand-in for the EvveVel notification hub server, which can't be had here. It speaks, at /signalr,
// the long-polling part of the SignalR 2.x protocol that Microsoft.AspNet.SignalR.Client 2.4.2 uses,
// and keeps connections and groups in memory.
using Microsoft.AspNetCore.WebUtilities;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;

EvveVel.Notification.HubStandIn.EvveVelHubServer.Create(args).Run();

namespace EvveVel.Notification.HubStandIn
{
    public class EvveVelHubServer
    {
        #region private members

        /// <summary>
        /// One per connection: the calls waiting for its next poll, and the groups it has joined.
        /// </summary>
        private class Client
        {
            public readonly Channel<JsonNode> Inbox = Channel.CreateUnbounded<JsonNode>();
            public readonly ConcurrentDictionary<string, bool> Groups = new ConcurrentDictionary<string, bool>();
        }

        private readonly ConcurrentDictionary<string, Client> clients = new ConcurrentDictionary<string, Client>();
        private int messageId;

        #endregion private members

        #region public method

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // The client reads transport and hub JSON keys case-sensitively.
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();
            var server = new EvveVelHubServer();
            app.Map("/signalr/{op}", (HttpContext http, string op) => server.Handle(http, op, app.Lifetime.ApplicationStopping));
            return app;
        }

        #endregion public method

        #region private methods

        private async Task<IResult> Handle(HttpContext http, string op, CancellationToken stopping)
        {
            if (op == "negotiate")
            {
                var id = Guid.NewGuid().ToString();
                clients[id] = new Client();
                // Here the connection token is the bare connection id, and it also keys the
                // clients map. An ASP.NET SignalR 2.x server instead sends a protected token that
                // carries the connection id and the user's identity.
                return Results.Json(new { ProtocolVersion = "1.5", ConnectionId = id, ConnectionToken = id, DisconnectTimeout = 5, KeepAliveTimeout = 1, TryWebSockets = false, TransportConnectTimeout = 5 });
            }
            var token = http.Request.Query["connectionToken"].ToString();
            // Only long polling is served: a GET connect (server-sent events) gets 404, so the client moves on.
            if (!clients.TryGetValue(token, out var client) || (op != "start" && http.Request.Method != "POST"))
            {
                return Results.NotFound();
            }
            switch (op)
            {
                case "connect":
                    return Results.Json(new { C = "0", S = 1, M = new JsonArray() });
                case "start":
                    return Results.Json(new { Response = "started" });
                case "poll":
                case "reconnect":
                    // Held until a call is waiting, the connection is aborted or the server stops.
                    await Task.WhenAny(client.Inbox.Reader.WaitToReadAsync().AsTask(), Task.Delay(TimeSpan.FromSeconds(30), stopping));
                    var messages = new JsonArray();
                    while (client.Inbox.Reader.TryRead(out var message))
                    {
                        messages.Add(message);
                    }
                    return Results.Json(new { C = Interlocked.Increment(ref messageId).ToString(), M = messages });
                case "send":
                    var body = await new StreamReader(http.Request.Body).ReadToEndAsync();
                    var call = JsonNode.Parse(QueryHelpers.ParseQuery(body)["data"].ToString());
                    try
                    {
                        return Results.Json(new { I = (string)call["I"], R = Invoke(client, (string)call["M"], call["A"].AsArray()) });
                    }
                    catch (Exception ex)
                    {
                        return Results.Json(new { I = (string)call["I"], E = ex.Message });
                    }
                case "abort":
                    clients.TryRemove(token, out _);
                    client.Inbox.Writer.TryComplete();
                    return Results.Ok();
            }
            return Results.NotFound();
        }

        /// <summary>
        /// The hub EvveVelHub: each method relays the call and returns how far it reached.
        /// </summary>
        private string Invoke(Client caller, string method, JsonArray args)
        {
            switch (method)
            {
                case "JoinGroup":
                    var appId = (string)args[0];
                    if (string.IsNullOrEmpty(appId))
                    {
                        throw new ArgumentException("JoinGroup needs an app id to name the group");
                    }
                    caller.Groups[appId] = true;
                    return appId + " has " + clients.Values.Count(c => c.Groups.ContainsKey(appId)) + " connection(s)";
                case "SendFileInfo":
                    return Relay(c => c != caller, method, args[0]);
                case "GetConnectionMessage":
                    return Relay(c => c.Groups.ContainsKey((string)args[1]), method, args[0], args[2]);
                case "SendUploadStatus":
                    return Relay(c => c != caller, method, args[0], args[1]);
            }
            throw new InvalidOperationException("EvveVelHub has no method " + method);
        }

        private string Relay(Func<Client, bool> receives, string method, params JsonNode[] args)
        {
            var reached = clients.Values.Where(receives).ToList();
            foreach (var client in reached)
            {
                var call = new JsonObject { ["H"] = "EvveVelHub", ["M"] = method, ["A"] = new JsonArray(args.Select(a => a?.DeepClone()).ToArray()) };
                client.Inbox.Writer.TryWrite(call);
            }
            return method + " reached " + reached.Count + " connection(s)";
        }

        #endregion private methods
    }
}
