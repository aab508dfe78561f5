using EvveVel.LoggerService;
using System;
using System.Threading;

namespace EvveVel.Notification.SignalRClient.Example
{
    /// <summary>
    /// Connects two apps through the hub: the explorer sends the viewer a file, a connection check and
    /// an upload's progress. Arguments: the hub's URL and a file name.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var log = new ApplicationLog(Console.Out);
            var explorer = new ExplorerAppManager(log, TimeSpan.FromSeconds(5));
            var viewer = new ExplorerAppManager(log, TimeSpan.FromSeconds(5));
            explorer.CreateAppConnection(args[0], "explorer");
            viewer.CreateAppConnection(args[0], "viewer");
            viewer.Proxy.Register<string>("SendFileInfo", file => Console.WriteLine("viewer received file " + file));
            viewer.Proxy.Register<string, string>("GetConnectionMessage", (senderId, message) => Console.WriteLine("viewer received \"" + message + "\" from " + senderId));
            viewer.Proxy.Register<string, string>("SendUploadStatus", (percentage, file) => Console.WriteLine("viewer received upload status " + percentage + "% of " + file));

            // A moment is enough for both apps to join their groups.
            Thread.Sleep(2000);
            explorer.SendSelectedFile("viewer", args[1]);
            explorer.CheckConnection("explorer", "viewer", "are you there?");
            explorer.SendUploadStatus("viewer", "100", args[1]);
            Thread.Sleep(1000);

            explorer.StopConnection();
            viewer.StopConnection();
        }
    }
}
