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
        private static readonly TimeSpan delay = TimeSpan.FromMilliseconds(200);
        private WebApplication hub;
        private string url;

        public async Task InitializeAsync()
        {
            hub = EvveVelHubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
            await hub.StartAsync();
            url = hub.Urls.First() + "/";
        }

        public Task DisposeAsync() => hub.StopAsync();

        private ExplorerAppManager Connect(StringWriter output, string appId)
        {
            var manager = new ExplorerAppManager(new ApplicationLog(output), delay);
            manager.CreateAppConnection(url, appId);
            return manager;
        }

        private static int Count(StringWriter output, string text)
        {
            lock (output)
            {
                return output.ToString().Split(text).Length - 1;
            }
        }

        private static async Task WaitFor(StringWriter output, string text, int times = 1)
        {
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
        public async Task JoinWithoutAppIdIsRefused()
        {
            var output = new StringWriter();
            Connect(output, "");
            await WaitFor(output, "There is problem in joining group for appid-");
        }
    }
}
