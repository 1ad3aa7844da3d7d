// The example host: plays Media Center's part. It loads the start-up add-in and the plug-in, calls
// Initialize and Launch, runs the message loop until the application is closed, then calls
// Uninitialize on both.
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;

static class Program
{
    static void Main()
    {
        var host = new AddInHost();
        var info = new Dictionary<string, object>();
        var startup = new AVAmpc.Root();
        var plugin = new AVva.Root();

        startup.Initialize(info, info);
        startup.Launch(host);
        plugin.Initialize(info, info);
        plugin.Launch(host);
        host.Run();
        plugin.Uninitialize();
        startup.Uninitialize();
    }
}
