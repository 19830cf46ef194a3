using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Windows Forms and the loopback stand-ins are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestPaths
{
    /// <summary>A new empty folder under the temporary directory.</summary>
    public static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "gamelibrary-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A loopback port that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
