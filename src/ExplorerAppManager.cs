/*
 * Keeps one SignalR hub connection open for a client app id. Each time the link opens, it joins
 * the server group for that id. It sends file info, connection messages and upload status through
 * the hub proxy. CreateAppConnection must run before any send or StopConnection, because
 * connection and proxy are null until then. Every close of the link runs ReconnectServer, which
 * waits the configured delay and starts again unless StopConnection has set the stopped flag. Hub
 * call results are only logged; callers get no task back.
 */
using EvveVel.LoggerService;
using EvveVel.Notification.SignalRClient.Framework;
using System;
using System.Threading.Tasks;

namespace EvveVel.Notification.SignalRClient
{
    public class ExplorerAppManager
    {
        #region private members

        /// <summary>
        /// Wait between a close and the next start attempt. A negative value other than infinite
        /// makes Task.Delay throw, which ReconnectServer catches and logs, and no restart follows.
        /// </summary>
        private readonly TimeSpan reconnectionDelay;
        private readonly ApplicationLog Log;
        private IHubConnectionWrapper connection;
        /// <summary>
        /// Each manager sends through the proxy of its own connection.
        /// </summary>
        private IHubProxyWrapper proxy;
        /// <summary>
        /// Group name sent with JoinGroup on every start.
        /// </summary>
        private string appId = string.Empty;
        /// <summary>
        /// Set by StopConnection, so a restart still waiting out its delay leaves the link closed.
        /// </summary>
        private bool stopped;

        #endregion private members

        #region constructor

        /// <summary>
        /// Only stores the logger and delay; nothing connects until CreateAppConnection.
        /// </summary>
        public ExplorerAppManager(ApplicationLog Logger, TimeSpan connectionDelay)
        {
            Log = Logger;
            reconnectionDelay = connectionDelay;
        }

        #endregion constructor

        #region public method

        /// <summary>
        /// Null until CreateAppConnection has run; callers can register handlers on it.
        /// </summary>
        public IHubProxyWrapper Proxy => proxy;

        public void CreateAppConnection(string serviceUrl, string clientAppId)
        {
            connection = new EvveVelHubConnection(serviceUrl);
            proxy = connection.CreateHubProxy("EvveVelHub");
            // Both handlers are hooked before StartConnection, so an error or close during the
            // first start is already handled.
            connection.Error += Connection_Error;
            connection.Closed += ReconnectServer;
            appId = clientAppId;
            // Cleared so that a manager stopped earlier can reconnect again on the new connection.
            stopped = false;
            StartConnection();
        }

        public void StopConnection()
        {
            // Closed still fires during Stop, so ReconnectServer is unhooked first, and a restart
            // already waiting is called off: a stopped link stays stopped.
            connection.Closed -= ReconnectServer;
            stopped = true;
            connection.Stop();
        }

        #endregion public method

        #region private methods

        /// <summary>
        /// Runs as the Closed handler, so it is async void and returns nothing to await. An
        /// exception escaping it would reach no caller, hence the catch. With a 5 second delay, a
        /// close at time t gives a start at t+5 s, and a further close repeats the cycle.
        /// </summary>
        private async void ReconnectServer()
        {
            try
            {
                Log.Info("Reconnect to server");
                await Task.Delay(reconnectionDelay);
                // Checked after the wait, not before, because StopConnection may run while the
                // delay is pending.
                if (!stopped)
                {
                    StartConnection();
                }
            }
            catch (Exception ex)
            {
                Log.Error("ReconnectServer:\n", ex);
            }
        }

        private void Connection_Error(Exception ex)
        {
            Log.Error("signalR connection error", ex);
        }

        private void StartConnection()
        {
            // A faulted start is logged here; the Closed event that follows it leads to another
            // attempt.
            connection.Start().ContinueWith(open =>
                {
                    // The group is joined after every successful start, including restarts, so
                    // membership is requested each time the link opens.
                    if (!open.IsFaulted)
                    {
                        proxy.Invoke<string>("JoinGroup", appId).ContinueWith(joinGroup =>
                        {
                            if (!joinGroup.IsFaulted)
                            {
                                Log.Info("Signal Connation made sucessfully for AppId-" + appId);
                            }
                            else
                            {
                                Log.Error("There is problem in joining group for appid-" + appId);
                            }
                        });
                    }
                    else
                    {
                        // The failed task holds an AggregateException; its first inner exception
                        // is logged the same way as a connection error.
                        Connection_Error(open.Exception.InnerException);
                    }
                });
        }

        /// <summary>
        /// commandReceiverId appears only in the log text; only the message goes to the hub.
        /// </summary>
        public void SendSelectedFile(string commandReceiverId, object message)
        {
            // With HubProxy, a call on a link that is not connected comes back as a faulted task.
            // It therefore reaches the error branch instead of throwing here.
            proxy.Invoke<string>("SendFileInfo", message).ContinueWith(send =>
            {
                if (!send.IsFaulted)
                {
                    Log.Info("Signal Connation send data sucessfully for CallerId-" + commandReceiverId);
                }
                else
                {
                    Log.Error("There is problem in sending data data for CallerId-" + commandReceiverId);
                }
            });
        }

        public void CheckConnection(string senderId, string commandReceiverId, string message)
        {
            // Unlike the other sends, both ids travel to the hub along with the message.
            proxy.Invoke<string>("GetConnectionMessage", senderId, commandReceiverId, message).ContinueWith(send =>
            {
                if (!send.IsFaulted)
                {
                    Log.Info("Signal Connation send message sucessfully for CallerId-" + commandReceiverId);
                }
                else
                {
                    Log.Error("There is problem in sending data data for CallerId-" + commandReceiverId);
                }
            });
        }

        public void SendUploadStatus(string commandReceiverId, string uploadPercentage, string fileName)
        {
            proxy.Invoke<string>("SendUploadStatus", uploadPercentage, fileName).ContinueWith(send =>
            {
                if (!send.IsFaulted)
                {
                    Log.Info("Signal Connation send data sucessfully for CallerId-" + commandReceiverId);
                }
                else
                {
                    Log.Error("There is problem in sending data data for CallerId-" + commandReceiverId);
                }
            });
        }

        #endregion private methods
    }
}
