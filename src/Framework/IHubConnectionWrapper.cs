/*
 * Connection operations ExplorerAppManager relies on: start, stop, proxy creation, and error and
 * close events.
 */
using System;
using System.Threading.Tasks;

namespace EvveVel.Notification.SignalRClient.Framework
{
    public interface IHubConnectionWrapper
    {
        event Action<Exception> Error;

        event Action Closed;

        string ConnectionId { get; set; }

        IHubProxyWrapper CreateHubProxy(string foxTraxHub);

        void Stop();

        Task Start();
    }
}
