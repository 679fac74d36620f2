// Stand-in for the back-office HTTP API ("Gartatro"/"JalvoTix" in the code): command-line entry point.
namespace Backoffice;

public static class Program
{
    /// <summary>
    /// <c>mono Backoffice.exe --port 5080 --key demo-key [--seed path]</c>; runs until Ctrl+C.
    /// </summary>
    public static int Main(string[] args)
    {
        int? port = null;
        string? key = null;
        string? seed = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port" when int.TryParse(args[i + 1], out var parsed):
                    port = parsed;
                    break;
                case "--key":
                    key = args[i + 1];
                    break;
                case "--seed":
                    seed = args[i + 1];
                    break;
            }
        }

        if (port is null || string.IsNullOrEmpty(key) || args.Length % 2 != 0)
        {
            Console.Error.WriteLine("Uso: mono Backoffice.exe --port <puerto> --key <api_key> [--seed <fichero.json>]");
            return 2;
        }

        using var server = new BackofficeServer(port.Value, key!, seed);
        server.Start();
        Console.WriteLine($"Backoffice escuchando en {server.BaseUrl} (Ctrl+C para parar)");

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        return 0;
    }
}
