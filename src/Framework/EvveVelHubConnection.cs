/*
 * Wraps a SignalR client HubConnection behind IHubConnectionWrapper. It forwards the connection's
 * Error and Closed events, connection id, start and stop, and returns each hub proxy wrapped in
 * HubProxy. Event handlers are attached to the inner connection itself, so removing the same
 * delegate detaches it there.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace EvveVel.Notification.SignalRClient.Framework
{
    public class EvveVelHubConnection : IHubConnectionWrapper
    {
        private readonly HubConnection hubConnection;

        public EvveVelHubConnection(string url)
        {
            // One HubConnection per wrapper, for the wrapper's whole life.
            hubConnection = new HubConnection(url);
        }

        public event Action<Exception> Error
        {
            add
            {
                hubConnection.Error += value;
            }
            remove
            {
                hubConnection.Error -= value;
            }
        }

        public event Action Closed
        {
            add
            {
                hubConnection.Closed += value;
            }
            remove
            {
                hubConnection.Closed -= value;
            }
        }

        public string ConnectionId { get => hubConnection.ConnectionId; set => hubConnection.ConnectionId = value; }

        public IHubProxyWrapper CreateHubProxy(string hubName)
        {
            // Every call wraps a new HubProxy around the proxy the library returns for that hub
            // name.
            return new HubProxy(hubConnection.CreateHubProxy(hubName));
        }

        public void Stop()
        {
            hubConnection.Stop();
        }

        public Task Start()
        {
            return hubConnection.Start();
        }
    }
}
