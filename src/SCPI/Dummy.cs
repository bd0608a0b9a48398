using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SCPI
{
    /// <summary>
    /// The demo adapter behind VirtualConnection: an adapter with four ports and three gate drives
    /// that answers the program's SCPI and CoAP-over-SCPI commands. The adapter and its drives are
    /// process-wide, so a reconnect (which makes a new Dummy) finds them as they were left; each
    /// Dummy only holds its own output. Every reply is queued before Send returns, as the link has
    /// no timeouts, and a command that has no reply queues nothing.
    /// </summary>
    public partial class Dummy
    {
        private const string UndefinedHeader = "**ERROR: -113, \"Undefined header\"";
        private const string OutOfRange = "**ERROR: -222, \"Data out of range\"";
        private const string DhcpBootArgs = "\"setenv bootargs ${bootargs} ip=:::::eth0:dhcp::\"";

        private static readonly object _lock = new object();
        private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

        // Adapter
        private const int PortCount = 4;
        private static readonly string[] _proto = { "NORMAL", "NORMAL", "NORMAL", "NORMAL" };
        private static readonly string[] _etype = { "CLIENT", "CLIENT", "CLIENT", "CLIENT" };
        private static readonly string[] _ppcfg = { "STANDARD", "STANDARD", "STANDARD", "STANDARD" };
        private static bool _dhcp = false;
        private static string _ipaddr = "127.0.0.1";
        private static string _netmask = "255.0.0.0";
        private static string _gateway = "127.0.0.1";
        private static int _coap_tmout_ms = 1000;

        // Pulse generator: widths and delays per port, [port, 0] first pulse, [port, 1] double pulse.
        private static string _hold = "WIDTH";
        private static double _period_s = 0.0001;
        private static string _count = "0";
        private static bool _pulse_on = false;
        private static readonly double[,] _width_s = new double[PortCount, 2];
        private static readonly double[,] _delay_s = new double[PortCount, 2];
        private static DateTime _last_advance = DateTime.Now;

        private readonly StringBuilder _out = new StringBuilder();
        private readonly StringBuilder _in = new StringBuilder();

        /// <summary>
        /// Header patterns (matched whole, case-insensitive) and what each does. A handler returns
        /// the reply line, or null for a command that answers nothing.
        /// </summary>
        private static readonly List<KeyValuePair<Regex, Func<Match, string>>> _commands = new List<KeyValuePair<Regex, Func<Match, string>>>
        {
            Cmd(@"\*IDN\?", m => "Demo,Virtual Adapter,PIA0000001,v" + Version),
            Cmd(@"\*RST", m => { _pulse_on = false; return null; }),
            Cmd(@"\*OPC\?", m => "1"),
            Cmd(@"PIA:INFO:PARTNUMBER\?", m => "PIA1-DEMO"),
            Cmd(@"PIA:INFO:RELEASE\?", m => "R4.0_RC1"),
            Cmd(@"PIA:INFO:INSTANCES\?", m => "1"),
            Cmd(@"PIA:NET:CONFIG\?", m => String.Format("gatewayip,\"{0}\",ipaddr,\"{1}\",netmask,\"{2}\",netboot,{3}", _gateway, _ipaddr, _netmask,
                _dhcp ? DhcpBootArgs : String.Format("\"setenv bootargs ${{bootargs}} ip={0}::{1}:{2}::eth0:off\"", _ipaddr, _gateway, _netmask))),
            // Under DHCP the lease is the loopback address the demo is reached on.
            Cmd(@"PIA:NET:STATUS\?", m => _dhcp ? "ipaddr,\"127.0.0.1\",netmask,\"255.0.0.0\",gatewayip,\"127.0.0.1\""
                : String.Format("ipaddr,\"{0}\",netmask,\"{1}\",gatewayip,\"{2}\"", _ipaddr, _netmask, _gateway)),
            Cmd(@"PIA:NET:DHCP", m => { _dhcp = true; return null; }),
            Cmd(@"PIA:NET:STATIC (\S+), *(\S+), *(\S+)", SetStatic),
            Cmd(@"API:PORT:COUNT\?", m => PortCount.ToString()),
            Cmd(@"API:PORT(\d+):(PROTO|ETYPE|PPCFG)(\?| (\w+))", PortCfg),
            Cmd(@"API:DEV:ENUM", m => null),
            Cmd(@"API:DEV:COUN\?", m => _drives.Length.ToString()),
            Cmd(@"API:DEVice:INFo\? *(\d+)", DeviceInfo),
            Cmd(@"API:CFG:READ *(\d+)", m => WithDrive(m, d => ConfigBlock(d))),
            Cmd(@"API:CFG:WRITE *(\d+), *(#h[0-9A-Fa-f]*)", m => WithDrive(m, d => { d.Config = "#h" + m.Groups[2].Value.Substring(2).ToUpper(); return null; })),
            Cmd(@"COAP:CFG:TMOUT\?", m => _coap_tmout_ms.ToString()),
            Cmd(@"COAP:CFG:TMOUT (\d+)", m => { _coap_tmout_ms = Int32.Parse(m.Groups[1].Value); return null; }),
            Cmd(@"COAP:REQ:(GET|PUT)(:BLOCK)? (.*)", CoAPRequest),
            Cmd(@"SOURce:PULSe:HOLD\?", m => _hold),
            Cmd(@"SOURce:PULSe:HOLD (WIDTH|DCYCLE)", m => { _hold = m.Groups[1].Value.ToUpper(); return null; }),
            Cmd(@"SOURce:PULSe:PERiod\?", m => Decimal(_period_s)),
            Cmd(@"SOURce:PULSe:PERiod (\S+)", m => SetTime(m.Groups[1].Value, v => _period_s = v)),
            Cmd(@"SOURce:PULSe:COUNt\?", m => _count == "INF" ? "9.9e+37" : _count),
            Cmd(@"SOURce:PULSe:COUNt (0|1|INF)", m => { _count = m.Groups[1].Value.ToUpper(); return null; }),
            Cmd(@"SOURce:PULSe\?", m => _pulse_on ? "ON" : "OFF"),
            Cmd(@"SOURce:PULSe (ON|OFF)", PulseOnOff),
            Cmd(@"SOURce:PULSe(\d+):(DOUBle:)?(WIDTh|DELay)(\?| (\S+))", PulseTime),
        };

        /// <summary>
        /// The SCPI version *IDN? reports; the adapter stand-in sets it.
        /// </summary>
        public static string Version = "1.0";

        public Dummy()
        {
        }

        private static KeyValuePair<Regex, Func<Match, string>> Cmd(string pattern, Func<Match, string> handler)
        {
            return new KeyValuePair<Regex, Func<Match, string>>(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), handler);
        }

        public void Send(string cmd)
        {
            string rsp = UndefinedHeader;
            cmd = cmd.Trim();
            lock (_lock)
            {
                Advance();
                foreach (var c in _commands)
                {
                    Match m = c.Key.Match(cmd);
                    if (m.Success)
                    {
                        rsp = c.Value(m);
                        break;
                    }
                }
            }
            lock (_out)
            {
                // *RST drops whatever output was still unread.
                if (String.Equals(cmd, "*RST", StringComparison.OrdinalIgnoreCase))
                    _out.Clear();
                if (rsp != null)
                    _out.Append(rsp).Append('\n');
            }
        }

        /// <summary>
        /// The next complete reply line without its line end, or null when there is none.
        /// </summary>
        public string Receive()
        {
            lock (_out)
            {
                string s = _out.ToString();
                int nl = s.IndexOf('\n');
                if (nl < 0)
                    return null;
                _out.Remove(0, nl + 1);
                return s.Substring(0, nl).TrimEnd('\r');
            }
        }

        /// <summary>
        /// Raw bytes are read like a terminal's input: each line ending in CR or LF is a command.
        /// </summary>
        public bool SendRawBytes(byte[] data)
        {
            foreach (byte b in data)
            {
                if (b == '\r' || b == '\n')
                {
                    if (_in.Length > 0)
                        Send(_in.ToString());
                    _in.Clear();
                }
                else
                {
                    _in.Append((char)b);
                }
            }
            return true;
        }

        /// <summary>
        /// Takes one byte of the same output the lines come from.
        /// </summary>
        public bool ReceieveRawByte(out byte b)
        {
            lock (_out)
            {
                if (_out.Length == 0)
                {
                    b = 0;
                    return false;
                }
                b = (byte)_out[0];
                _out.Remove(0, 1);
                return true;
            }
        }

        private static string SetStatic(Match m)
        {
            IPAddress a;
            for (int i = 1; i <= 3; i++)
            {
                if (!IPAddress.TryParse(m.Groups[i].Value, out a))
                    return OutOfRange;
            }
            _dhcp = false;
            _ipaddr = m.Groups[1].Value;
            _netmask = m.Groups[2].Value;
            _gateway = m.Groups[3].Value;
            return null;
        }

        /// <summary>
        /// Each port keeps the words its settings read back with: NORM and COMP are stored as NORMAL
        /// and COMPATIBILITY.
        /// </summary>
        private static string PortCfg(Match m)
        {
            int port = Int32.Parse(m.Groups[1].Value);
            string[] cfg = m.Groups[2].Value.ToUpper() == "PROTO" ? _proto : m.Groups[2].Value.ToUpper() == "ETYPE" ? _etype : _ppcfg;
            string[] words = cfg == _proto ? new[] { "NORMAL", "COMPATIBILITY" } : cfg == _etype ? new[] { "CLIENT", "SERVER" } : new[] { "STANDARD", "GATEWAY", "SNIFFER" };
            if (port >= PortCount)
                return OutOfRange;
            if (m.Groups[3].Value == "?")
                return cfg[port];
            string word = Array.Find(words, w => w.StartsWith(m.Groups[4].Value.ToUpper()));
            if (word == null)
                return OutOfRange;
            cfg[port] = word;
            return null;
        }

        private static string DeviceInfo(Match m)
        {
            return WithDrive(m, d => String.Format("{0},{1},{2},\"{3}\",\"{4}\"", Array.IndexOf(_drives, d), d.Port, d.Hdlc, d.IPv6, d.Serial));
        }

        private static string WithDrive(Match m, Func<Drive, string> fn)
        {
            int idx = Int32.Parse(m.Groups[1].Value);
            return idx < _drives.Length ? fn(_drives[idx]) : OutOfRange;
        }

        private static string PulseOnOff(Match m)
        {
            _pulse_on = m.Groups[1].Value.ToUpper() == "ON";
            // A single shot fires once when the outputs are enabled.
            if (_pulse_on && _count == "1")
            {
                foreach (Drive d in _drives)
                    d.LifeCycles += Pulses(d.Port);
            }
            return null;
        }

        private static string PulseTime(Match m)
        {
            int port = Int32.Parse(m.Groups[1].Value);
            int pulse = m.Groups[2].Success ? 1 : 0;
            double[,] times = m.Groups[3].Value.ToUpper() == "WIDTH" ? _width_s : _delay_s;
            if (port >= PortCount)
                return OutOfRange;
            if (m.Groups[4].Value == "?")
                return Decimal(times[port, pulse]);
            return SetTime(m.Groups[5].Value, v => times[port, pulse] = v);
        }

        private static string SetTime(string text, Action<double> set)
        {
            double v;
            if (!Double.TryParse(text, NumberStyles.Float, _inv, out v))
                return OutOfRange;
            set(v);
            return null;
        }

        /// <summary>
        /// Times are read back without an exponent, which the program's parsers do not accept.
        /// </summary>
        private static string Decimal(double v)
        {
            return v.ToString("0.############", _inv);
        }

        /// <summary>
        /// Number of pulses a port puts out each period.
        /// </summary>
        private static int Pulses(int port)
        {
            return (_width_s[port, 0] > 0 ? 1 : 0) + (_width_s[port, 1] > 0 ? 1 : 0);
        }

        /// <summary>
        /// Brings the drives up to now: while the outputs run continuously each drive counts its
        /// port's pulses of every period, and a switching drive warms up by 15 °C with a time
        /// constant of a minute (and cools the same way).
        /// </summary>
        private static void Advance()
        {
            DateTime now = DateTime.Now;
            double dt = (now - _last_advance).TotalSeconds;
            _last_advance = now;
            foreach (Drive d in _drives)
            {
                if (_pulse_on && _count == "INF" && _period_s > 0)
                    d.LifeCycles += dt / _period_s * Pulses(d.Port);
                d.Heat += ((Switching(d) ? 15 : 0) - d.Heat) * (1 - Math.Exp(-dt / 60));
            }
        }
    }
}
