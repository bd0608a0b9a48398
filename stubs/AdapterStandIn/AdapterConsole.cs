// Part of the adapter stand-in (stands in for the adapter hardware): the adapter's serial console as
// SCPI.ConsoleConnection meets it. The Linux shell answers unknown commands as hush does, "scpi" starts the
// SCPI program (the program's own SCPI.Dummy) until Ctrl-C, and "reboot" goes to U-Boot, whose autoboot
// countdown a key stops at the "Insight-Adapter> " prompt. U-Boot knows print, set, save, loady (YMODEM;
// each received image is kept in the image folder), run updateb/updatek/updatep/updatej, the environment
// erase (sf) and reset. Every typed line is echoed, as a tty does. The state outlives the link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AdapterStandIn
{
    class AdapterConsole
    {
        enum Mode { Shell, Scpi, Autoboot, UBoot }

        const string ShellPrompt = "~ # ";
        const string UBootPrompt = "Insight-Adapter> ";
        const int AutobootSeconds = 3;

        readonly object _lock = new object();
        readonly string _image_dir;
        readonly Action _upgraded;
        readonly StringBuilder _line = new StringBuilder();
        readonly Dictionary<string, string> _env = new Dictionary<string, string>();
        Stream _link;
        Mode _mode = Mode.Shell;
        SCPI.Dummy _dummy;
        YModemReceiver _ymodem;
        Timer _autoboot;
        bool _programmed;

        /// <summary>
        /// upgraded is called at the first Linux boot after an image was programmed.
        /// </summary>
        public AdapterConsole(string image_dir, Action upgraded)
        {
            _image_dir = image_dir;
            _upgraded = upgraded;
        }

        /// <summary>
        /// Serves one link (socat's pty link or the FTDI stand-in) until it closes. The output goes
        /// to the link that sent last.
        /// </summary>
        public void Serve(Stream link)
        {
            byte[] buf = new byte[4096];
            int n;
            try
            {
                while ((n = link.Read(buf, 0, buf.Length)) > 0)
                    lock (_lock)
                    {
                        _link = link;
                        for (int i = 0; i < n; i++)
                            Feed(buf[i]);
                    }
            }
            catch (IOException) { }
            lock (_lock)
                if (_link == link)
                    _link = null;
        }

        void Write(string s)
        {
            Write(Encoding.ASCII.GetBytes(s));
        }

        void Write(byte[] b)
        {
            try
            {
                _link?.Write(b, 0, b.Length);
            }
            catch (IOException) { }
        }

        void Feed(byte b)
        {
            if (_ymodem != null)
            {
                _ymodem.Feed(b);
                if (_ymodem.Done)
                    LoadyDone();
            }
            else if (_mode == Mode.Autoboot)
            {
                _autoboot = null;
                _mode = Mode.UBoot;
                Write("\b\b 0 \r\n" + UBootPrompt);
            }
            else if (b == 3)
            {
                _line.Clear();
                if (_mode == Mode.Scpi)
                    _mode = Mode.Shell;
                Write(_mode == Mode.UBoot ? "<INTERRUPT>\r\n" + UBootPrompt : "^C\r\n" + ShellPrompt);
            }
            else if (b == '\n' || b == '\r')
            {
                string cmd = _line.ToString();
                _line.Clear();
                Write(cmd + "\r\n");
                if (_mode == Mode.Scpi)
                {
                    Scpi(cmd);
                    return;
                }
                Console.WriteLine("console " + _mode + "> " + cmd);
                if (_mode == Mode.UBoot)
                    UBoot(cmd);
                else
                    Shell(cmd);
            }
            else
            {
                _line.Append((char)b);
            }
        }

        void Shell(string cmd)
        {
            switch (cmd.Trim())
            {
                case "":
                    Write(ShellPrompt);
                    break;
                case "scpi":
                    _dummy = new SCPI.Dummy();
                    _mode = Mode.Scpi;
                    break;
                case "reboot":
                    Write("The system is going down NOW!\r\nSent SIGTERM to all processes\r\nRequesting system reboot\r\n");
                    StartUBoot();
                    break;
                default:
                    Write("hush: can't execute '" + cmd.Trim() + "': No such file or directory\r\n" + ShellPrompt);
                    break;
            }
        }

        void Scpi(string cmd)
        {
            string rsp;
            _dummy.Send(cmd);
            while ((rsp = _dummy.Receive()) != null)
                Write(rsp + "\r\n");
        }

        void StartUBoot()
        {
            Timer t = null;
            Write("\r\nU-Boot (Insight-Adapter)\r\n\r\nDRAM:  32 MiB\r\nSF: 16 MiB flash\r\nIn:    serial\r\nOut:   serial\r\nErr:   serial\r\n" +
                  "Net:   LPC18XX_MAC\r\nHit any key to stop autoboot:  " + AutobootSeconds + " ");
            _mode = Mode.Autoboot;
            t = new Timer(_ => { lock (_lock) if (_autoboot == t) BootLinux(); }, null, AutobootSeconds * 1000, Timeout.Infinite);
            _autoboot = t;
        }

        void BootLinux()
        {
            _autoboot = null;
            Write("\b\b 0 \r\n## Booting kernel from Legacy Image at 28000000 ...\r\n   Verifying Checksum ... OK\r\n\r\nStarting kernel ...\r\n\r\n" +
                  "Booting Linux on physical CPU 0\r\nMemory: 32MB = 32MB total\r\nmtd: spi flash partitions\r\njffs2: mounted /mnt/flash\r\n" +
                  "Freeing init memory\r\n" + new string('#', 65) + "\r\n#" + new string(' ', 24) + "Insight Adapter" + new string(' ', 24) + "#\r\n" +
                  new string('#', 65) + "\r\n\r\n" + ShellPrompt);
            _mode = Mode.Shell;
            if (_programmed)
            {
                _programmed = false;
                _upgraded();
            }
        }

        void UBoot(string cmd)
        {
            string[] w = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string v;

            switch (w.Length > 0 ? w[0] : "")
            {
                case "":
                    break;
                case "print":
                    foreach (string name in w.Skip(1))
                        Write(_env.TryGetValue(name, out v) ? name + "=" + v + "\r\n" : "## Error: \"" + name + "\" not defined\r\n");
                    break;
                case "set":
                    if (w.Length > 2)
                        _env[w[1]] = string.Join(" ", w.Skip(2));
                    else if (w.Length > 1)
                        _env.Remove(w[1]);
                    break;
                case "save":
                    Write("Saving Environment to SPI Flash...\r\nErasing SPI flash...Writing to SPI flash...done\r\n");
                    break;
                case "sf":
                    // "sf probe 0:0; sf erase 0xfc0000 0x040000" erases the saved environment.
                    _env.Clear();
                    Write("SF: Device 0:0 is now current device\r\nSF: 262144 bytes @ 0xfc0000 Erased: OK\r\n");
                    break;
                case "loady":
                    Write("## Ready for binary (ymodem) download to 0x28000000 at 115200 bps...\r\n");
                    _ymodem = new YModemReceiver(Write);
                    Write("C");
                    return;
                case "run":
                    if (!Run(w.Length > 1 ? w[1] : ""))
                        Write("## Error: \"" + (w.Length > 1 ? w[1] : "") + "\" not defined\r\n");
                    break;
                case "reset":
                    Write("resetting ...\r\n");
                    StartUBoot();
                    return;
                default:
                    Write("Unknown command '" + w[0] + "' - try 'help'\r\n");
                    break;
            }
            Write(UBootPrompt);
        }

        bool Run(string script)
        {
            string what;
            switch (script)
            {
                case "updateb": what = "U-Boot"; break;
                case "updatek": what = "kernel"; break;
                case "updatej": what = "jffs2"; break;
                case "updatep": what = null; break;
                default: return false;
            }
            // The FPGA script's three lines come one after the other.
            Write(what == null ? "resetting fpga\r\nDevice 0: spi flash is now current device\r\nreleasing fpga reset\r\n"
                : "Device 0: spi flash is now current device\r\nErasing " + what + " partition ... OK\r\nWriting " + what + " image ... OK\r\n");
            _programmed = true;
            return true;
        }

        void LoadyDone()
        {
            YModemReceiver y = _ymodem;
            _ymodem = null;
            if (!y.Failed)
            {
                string fn = Path.Combine(_image_dir, Path.GetFileName(y.FileName));
                File.WriteAllBytes(fn, y.Data());
                Console.WriteLine("console: kept " + fn + " (" + y.Length + " bytes)");
                Write(string.Format("## Total Size      = 0x{0:x8} = {0} Bytes\r\n", y.Length));
            }
            Write(UBootPrompt);
        }
    }
}
