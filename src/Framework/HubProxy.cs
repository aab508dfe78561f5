using Microsoft.AspNet.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace EvveVel.Notification.SignalRClient.Framework
{
    /// <summary>
    /// Passes calls through to the SignalR IHubProxy it wraps.
    /// </summary>
    public class HubProxy : IHubProxyWrapper
    {
        private readonly IHubProxy proxy;

        public HubProxy(IHubProxy value)
        {
            proxy = value;
        }

        public Task<T> Invoke<T>(string method, params object[] args)
        {
            // args are passed on as one array, so each element becomes a separate hub argument.
            try
            {
                return proxy.Invoke<T>(method, args);
            }
            catch (InvalidOperationException ex)
            {
                // A link that is not connected throws at once; it is handed on as a failed call, so
                // callers see it as they see any other.
                return Task.FromException<T>(ex);
            }
        }

        /// <summary>
        /// Registers a handler for a hub method that the server calls with two arguments.
        /// </summary>
        public void Register<T1, T2>(string method, Action<T1, T2> onData)
        {
            proxy.On(method, onData);
        }

        public void Register<T1>(string method, Action<T1> onData)
        {
            proxy.On(method, onData);
        }

        public void Register(string method, Action onData)
        {
            proxy.On(method, onData);
        }
    }
}
