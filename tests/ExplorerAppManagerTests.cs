using EvveVel.LoggerService;
using EvveVel.Notification.HubStandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace EvveVel.Notification.SignalRClient.Tests
{
    /// <summary>
    /// Each test runs against its own stand-in hub on 127.0.0.1 and a free port.
    /// </summary>
    public class ExplorerAppManagerTests : IAsyncLifetime
    {
        /// <summary>
        /// Passed to every manager made by Connect as its delay argument; StoppedLinkStaysStopped
        /// waits five of these (one second) to show that no restart follows a stop.
        /// </summary>
        private static readonly TimeSpan delay = TimeSpan.FromMilliseconds(200);
        private WebApplication hub;
        private string url;

        public async Task InitializeAsync()
        {
            hub = EvveVelHubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
            await hub.StartAsync();
            url = hub.Urls.First() + "/";
        }

        /// <summary>
        /// Stops whichever hub the field holds at the end, which is the rebuilt one in tests that
        /// restart it.
        /// </summary>
        public Task DisposeAsync() => hub.StopAsync();

        private ExplorerAppManager Connect(StringWriter output, string appId)
        {
            var manager = new ExplorerAppManager(new ApplicationLog(output), delay);
            manager.CreateAppConnection(url, appId);
            return manager;
        }

        private static int Count(StringWriter output, string text)
        {
            // ApplicationLog locks on the same writer while it writes, so the text is never read
            // halfway through a line.
            lock (output)
            {
                // Split leaves one more piece than there are matches: "x a x a" split on "a" gives
                // three pieces, so the count is 2.
                return output.ToString().Split(text).Length - 1;
            }
        }

        private static async Task WaitFor(StringWriter output, string text, int times = 1)
        {
            // Up to 200 rounds of 50 ms, about ten seconds, ending early once the phrase has been
            // seen the required number of times.
            for (var i = 0; i < 200 && Count(output, text) < times; i++)
            {
                await Task.Delay(50);
            }
            Assert.True(Count(output, text) >= times, "no \"" + text + "\" in:\n" + output);
        }

        [Fact]
        public async Task ConnectJoinsTheAppsGroup()
        {
            var output = new StringWriter();
            Connect(output, "app1");
            await WaitFor(output, "Signal Connation made sucessfully for AppId-app1");
        }

        [Fact]
        public async Task HubDownAtStartIsLoggedAndRetried()
        {
            // The hub is down before the first start, so the start fails; it is then rebuilt on
            // the same url to show that the manager keeps retrying.
            await hub.StopAsync();
            var output = new StringWriter();
            var manager = Connect(output, "app1");
            await WaitFor(output, "signalR connection error");
            // While the link is down, a send is expected to show up as a logged failure, not as an
            // exception.
            manager.SendSelectedFile("app1", "report.pdf");
            await WaitFor(output, "There is problem in sending data data for CallerId-app1");
            hub = EvveVelHubServer.Create(new[] { "--urls", url });
            await hub.StartAsync();
            await WaitFor(output, "made sucessfully for AppId-app1");
        }

        [Fact]
        public async Task JoinWithoutAppIdIsRefused()
        {
            var output = new StringWriter();
            Connect(output, "");
            await WaitFor(output, "There is problem in joining group for appid-");
        }

        [Fact]
        public async Task SendsReachTheOtherApp()
        {
            var outputA = new StringWriter();
            var outputB = new StringWriter();
            var a = Connect(outputA, "appA");
            var b = Connect(outputB, "appB");
            await WaitFor(outputA, "made sucessfully for AppId-appA");
            await WaitFor(outputB, "made sucessfully for AppId-appB");
            var file = new TaskCompletionSource<string>();
            var message = new TaskCompletionSource<string>();
            var upload = new TaskCompletionSource<string>();
            // Handlers go on A only. The hub relays SendFileInfo and SendUploadStatus to every
            // other connection, and GetConnectionMessage to members of the group named by its
            // second argument ("appA"). TrySetResult ignores a second delivery instead of
            // throwing.
            a.Proxy.Register<string>("SendFileInfo", f => file.TrySetResult(f));
            a.Proxy.Register<string, string>("GetConnectionMessage", (sender, text) => message.TrySetResult(sender + " " + text));
            a.Proxy.Register<string, string>("SendUploadStatus", (percentage, name) => upload.TrySetResult(percentage + " " + name));

            b.SendSelectedFile("appA", "report.pdf");
            Assert.Equal("report.pdf", await file.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await WaitFor(outputB, "Signal Connation send data sucessfully for CallerId-appA");

            b.CheckConnection("appB", "appA", "ping");
            // The hub forwards the call's first and third arguments, so A receives the sender
            // "appB" and the text "ping".
            Assert.Equal("appB ping", await message.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            await WaitFor(outputB, "Signal Connation send message sucessfully for CallerId-appA");

            b.SendUploadStatus("appA", "40", "a.txt");
            Assert.Equal("40 a.txt", await upload.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task StoppedLinkStaysStopped()
        {
            var output = new StringWriter();
            var manager = Connect(output, "app1");
            await WaitFor(output, "made sucessfully");
            manager.StopConnection();
            // One second with no "Reconnect to server" line and still one success shows that the
            // stop ended the link for good.
            await Task.Delay(delay * 5);
            Assert.Equal(0, Count(output, "Reconnect to server"));
            Assert.Equal(1, Count(output, "made sucessfully"));

            // Stopped while it waits out the delay before a restart, here after a start that found no hub.
            await hub.StopAsync();
            var waiting = new StringWriter();
            var waitingManager = new ExplorerAppManager(new ApplicationLog(waiting), TimeSpan.FromSeconds(2));
            waitingManager.CreateAppConnection(url, "app2");
            await WaitFor(waiting, "Reconnect to server");
            waitingManager.StopConnection();
            hub = EvveVelHubServer.Create(new[] { "--urls", url });
            await hub.StartAsync();
            // Three seconds is longer than the manager's 2-second delay, so a restart still
            // pending would have connected by now.
            await Task.Delay(TimeSpan.FromSeconds(3));
            Assert.Equal(0, Count(waiting, "made sucessfully"));
        }

        [Fact]
        public async Task LostLinkComesBack()
        {
            var output = new StringWriter();
            var manager = Connect(output, "app1");
            await WaitFor(output, "made sucessfully for AppId-app1");
            // Stopping a hub that is already connected breaks the live link, unlike the earlier
            // test, where the hub was down from the start.
            await hub.StopAsync();
            await WaitFor(output, "signalR connection error");
            manager.SendSelectedFile("app1", "report.pdf");
            await WaitFor(output, "There is problem in sending data data for CallerId-app1");
            hub = EvveVelHubServer.Create(new[] { "--urls", url });
            await hub.StartAsync();
            await WaitFor(output, "Reconnect to server");
            // Two successes are expected: the first connect and the one after the hub comes back.
            await WaitFor(output, "made sucessfully for AppId-app1", 2);
        }
    }
}
