// Stand-in for the controller device (and the local simulator core that the debugger starts):
// a TCP server on 127.0.0.1 speaking IxmeDex.Translator's protocol. It keeps the last uploaded
// project, its state (WaitApply with a countdown, Job after commit, rollback), parameters,
// link prep flags and forced values, and pushes trace values for the project's links. It never
// accepts a licence.
//
//   dotnet run --project stubs/Device -- [--port 12000] [--type ZV-100] [--firmware 1.0]
//
// It runs until its standard input closes (Ctrl+D), Ctrl+C or a kill.

using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalbeVik.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 12000;
            string type = "ZV-100";
            string firmware = "1.0";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        if (!int.TryParse(args[i + 1], out port) || port < 0 || port > 65535)
                        {
                            Console.Error.WriteLine($"Bad port {args[i + 1]}");
                            return 2;
                        }
                        break;
                    case "--type": type = args[i + 1]; break;
                    case "--firmware": firmware = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"Unknown option {args[i]}; use --port N --type T --firmware V");
                        return 2;
                }
            }

            DeviceServer server = new DeviceServer(type, firmware);
            try
            {
                server.Start(port);
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"Cannot listen on 127.0.0.1:{port}: {e.Message}");
                return 1;
            }
            Console.WriteLine($"Device {type} firmware {firmware} listening on 127.0.0.1:{port}");

            ManualResetEventSlim done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            new Thread(() =>
            {
                try { while (Console.In.Read() >= 0) { } } catch (Exception) { }
                done.Set();
            }) { IsBackground = true }.Start();

            done.Wait();
            server.Stop();
            Console.WriteLine("Device stopped");
            return 0;
        }
    }
}
