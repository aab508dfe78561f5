/*
 * Hub proxy operations: Register binds a server-called method to a handler of zero, one or two
 * arguments, and Invoke calls a hub method.
 */
using System;
using System.Threading.Tasks;

namespace EvveVel.Notification.SignalRClient.Framework
{
    public interface IHubProxyWrapper
    {
        void Register(string method, Action onData);

        void Register<T1>(string method, Action<T1> onData);

        void Register<T1, T2>(string method, Action<T1, T2> onData);

        Task<T> Invoke<T>(string method, params object[] args);
    }
}
