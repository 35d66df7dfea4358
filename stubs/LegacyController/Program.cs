// Stand-in for a legacy boiler controller device (SPS4000 / LTC3200): starts the controller on
// 127.0.0.1, e.g. `dotnet run --project stubs/LegacyController -- --port 4001 --type sps`.
using System;
using System.Threading;

namespace LegacyController
{
    public static class Program
    {
        /// <summary>
        /// A new error appears this long after the start, so a connected app has one to report.
        /// </summary>
        private const int NEW_ERROR_AFTER_MS = 30000;

        public static int Main(string[] args)
        {
            var port = 4001;
            var ltc = false;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[i + 1]);
                        break;
                    case "--type":
                        ltc = args[i + 1].Equals("ltc", StringComparison.OrdinalIgnoreCase);
                        break;
                    default:
                        Console.Error.WriteLine("Usage: --port <port> --type <sps|ltc>");
                        return 1;
                }
            }

            using var server = new ControllerServer(ltc, port);
            Console.WriteLine($"{(ltc ? "LTC3200" : "SPS4000")} controller stand-in listening on 127.0.0.1:{server.Port} (Ctrl+C ends it)");

            using var newError = new Timer(_ => server.AddError(), null, NEW_ERROR_AFTER_MS, Timeout.Infinite);
            var exit = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                exit.Set();
            };
            exit.Wait();
            return 0;
        }
    }
}
