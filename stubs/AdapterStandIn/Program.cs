// Stands in for the adapter hardware, which can't be had. It serves the program's own demo adapter
// SCPI.Dummy (from InsightConfig.exe) on 127.0.0.1 two ways:
//  - at <scpi-port> for SCPI.NetworkConnection: SCPI lines in, the Dummy's replies out;
//  - at <console-port> as the adapter's serial console (AdapterConsole: shell, SCPI, U-Boot, YMODEM), for
//    SCPI.SerialConnection through a pty that socat links to this port, and for SCPI.USBConnection through
//    the FTDI stand-in (stubs/FTD2XX_NET) with FTDI_STANDIN_PORT=<console-port>.
// Each image received over YMODEM is kept in <image-folder>. *IDN? reports <scpi-version> (default 1.0)
// until the first boot after an update, then 1.0: below 0.7 the program requires the default firmware,
// below 0.9 it offers it.
// Usage: mono AdapterStandIn.exe <scpi-port> <console-port> <image-folder> [<scpi-version>]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AdapterStandIn
{
    static class Program
    {
        const string UpdatedVersion = "1.0";

        static void Main(string[] args)
        {
            Directory.CreateDirectory(args[2]);
            SetVersion(args.Length > 3 ? args[3] : UpdatedVersion);
            AdapterConsole console = new AdapterConsole(args[2], () => SetVersion(UpdatedVersion));
            new Thread(() => Listen(int.Parse(args[1]), console.Serve)) { IsBackground = true }.Start();
            Listen(int.Parse(args[0]), ServeScpi);
        }

        static void SetVersion(string v)
        {
            SCPI.Dummy.Version = v;
            Console.WriteLine("SCPI version " + v);
        }

        static void Listen(int port, Action<Stream> serve)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient c = l.AcceptTcpClient();
                c.NoDelay = true;
                new Thread(() => { using (c) serve(c.GetStream()); }) { IsBackground = true }.Start();
            }
        }

        static void ServeScpi(Stream s)
        {
            SCPI.Dummy d = new SCPI.Dummy();
            StreamReader r = new StreamReader(s, Encoding.ASCII);
            string line, rsp;
            try
            {
                while ((line = r.ReadLine()) != null)
                {
                    d.Send(line);
                    while ((rsp = d.Receive()) != null)
                    {
                        byte[] b = Encoding.ASCII.GetBytes(rsp + "\n");
                        s.Write(b, 0, b.Length);
                    }
                }
            }
            catch (IOException) { }
        }
    }
}
