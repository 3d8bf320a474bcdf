using System.Net;
using System.Net.Sockets;

// Program.Main writes to the process-wide console, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetBoxWindowsAgent.Tests;

internal static class Agent
{
    /// <summary>
    /// Runs the program as its start command does and returns its exit code, stdout and stderr.
    /// </summary>
    public static async Task<(int Code, string Out, string Error)> Run(params string[] args)
    {
        var (output, error, oldOutput, oldError) = (new StringWriter(), new StringWriter(), Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (await Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOutput);
            Console.SetError(oldError);
        }
    }

    public static string Config(string json)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
