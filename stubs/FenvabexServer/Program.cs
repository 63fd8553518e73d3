// Part of the stand-in for the device vendor's web servers: the command line entry point.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace FenvabexServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 8888;
        string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
        string storeFolder = Path.Combine(Directory.GetCurrentDirectory(), "received");

        for (int i = 0; i < args.Length; i += 2)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "--port" && int.TryParse(value, out int parsed))
            {
                port = parsed;
            }
            else if (args[i] == "--data" && value != null)
            {
                dataFolder = value;
            }
            else if (args[i] == "--store" && value != null)
            {
                storeFolder = value;
            }
            else
            {
                Console.Error.WriteLine("Usage: FenvabexServer [--port N] [--data DIR] [--store DIR]");
                return 2;
            }
        }

        Directory.CreateDirectory(storeFolder);
        using StandInServer server = new StandInServer(dataFolder, storeFolder);
        string certificatePath = Path.Combine(server.StoreFolder, "fenvabex-standin.cer");
        File.WriteAllBytes(certificatePath, server.Certificate.Export(X509ContentType.Cert));
        int actualPort = server.Start(port);
        Console.WriteLine($"Fenvabex stand-in listening on 127.0.0.1:{actualPort}, certificate {certificatePath}");

        using ManualResetEventSlim stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        return 0;
    }
}
