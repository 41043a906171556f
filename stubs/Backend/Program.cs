// Stand-in for the plug-in's backend and sign-in service: starts the HTTP server on 127.0.0.1.
// Usage: mono Backend.exe <port> [--admin email ...]
namespace Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: Backend.exe <port> [--admin email ...]");
                return 2;
            }

            var admins = new List<string>();
            bool inAdmins = false;
            foreach (string arg in args.Skip(1))
            {
                if (arg == "--admin") { inAdmins = true; continue; }
                if (!inAdmins || arg.StartsWith("--"))
                {
                    Console.Error.WriteLine("unknown argument: " + arg);
                    return 2;
                }
                admins.AddRange(arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }

            using (var server = new BackendServer(port, admins) { Log = Console.Out })
            {
                server.Start();
                Console.WriteLine($"Backend stand-in listening on {server.BaseUrl}" +
                    (admins.Count > 0 ? " (admins: " + string.Join(", ", admins) + ")" : "") +
                    ". One-time codes are printed here. Ctrl+C stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.Wait();
            }
            return 0;
        }
    }
}
