// Stand-in for the licence backend, run as a program:
//   dotnet run --project stubs/LicenseServer -- <port>
// Point the plug-in at it by writing the printed address into %APPDATA%\RalviLia\backend_url.txt.
namespace RalviLia.Stubs.LicenseServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 0;
        if (args.Length > 0 && !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: LicenseServer [port]");
            return 2;
        }
        using var server = StubLicenseServer.Start(port);
        server.Log = line => Console.WriteLine("refused: " + line);
        Console.WriteLine($"Licence stand-in listening on {server.Address} (refuses every call). Ctrl+C stops it.");

        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        return 0;
    }
}
