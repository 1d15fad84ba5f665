// Stands in for the radar and PTZ camera devices, which cannot be had here:
// mono DeviceSimulator.exe --radar <port> --camera <port> [--camera <port>...] --user <u> --password <p> [scenario file]
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceSimulator
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var radarPort = 0;
            var cameraPorts = new List<int>();
            string user = null;
            string password = null;
            string scenarioFile = null;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--radar":
                        radarPort = int.Parse(args[++i]);
                        break;
                    case "--camera":
                        cameraPorts.Add(int.Parse(args[++i]));
                        break;
                    case "--user":
                        user = args[++i];
                        break;
                    case "--password":
                        password = args[++i];
                        break;
                    default:
                        scenarioFile = args[i];
                        break;
                }
            }

            if (radarPort == 0 || cameraPorts.Count == 0 || user == null || password == null)
            {
                Console.Error.WriteLine(
                    "Usage: mono DeviceSimulator.exe --radar <port> --camera <port> [--camera <port>...] --user <u> --password <p> [scenario file]");
                Environment.Exit(1);
            }

            new Radar(radarPort, user, password, Scenario.Read(scenarioFile)).Start();
            Console.WriteLine($"radar listening on http://127.0.0.1:{radarPort}/");
            foreach (var port in cameraPorts)
            {
                new Camera(port, user, password).Start();
                Console.WriteLine($"camera listening on http://127.0.0.1:{port}/");
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
