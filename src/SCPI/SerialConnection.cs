/*
 * Carries console traffic over a serial port by overriding the device methods of
 * ConsoleConnection. The constructor checks that the port exists. OpenDevice creates and opens the
 * SerialPort, so the other overrides need it to have run first. Writes retry on timeout and count
 * each failure.
 */
using System;
using System.IO.Ports;
using System.Threading;
using LanviVel;

namespace SCPI
{
    class SerialConnection : ConsoleConnection
    {
        SerialPort _sp;
        readonly string _port;
        readonly int _baud;
        /// <summary>
        /// Running total of write timeouts, across all calls, from both line writes and byte
        /// writes.
        /// </summary>
        int _tx_timeouts;

        public string Port { get { return _port; } }

        public SerialConnection(string port, int baud, int read_timeout_ms)
        {
            string[] port_names = SerialPort.GetPortNames();
            // Names must match exactly: a case-sensitive string comparison against the ports the
            // system reports. Array.Find returns null when nothing matches.
            if (Array.Find(port_names, element => element == port) == null)
            {
                // A failure event is raised before the exception, so listeners learn of the
                // failure even if the caller catches it.
                DoEvent(Insight.Event.Values.Connect_FAIL, "Port cannot be found: " + port);
                throw new ArgumentException("Port cannot be found!", "port");
            }
            _port = port;
            _baud = baud;
            // Stored in the inherited _read_timeout_ms; DeviceRead and DeviceReadByte use it.
            _read_timeout_ms = read_timeout_ms;
        }

        protected override void OpenDevice()
        {
            _sp = new SerialPort(_port, _baud);
            _sp.Open();
            // Setting "\n" makes WriteLine end each command with a line feed and makes ReadLine
            // stop at one.
            _sp.NewLine = "\n";


        }

        protected override void CloseDevice()
        {
            _sp.Close();
        }

        protected override void SetDeviceReadTimeout(int tmout_ms)
        {
            _sp.ReadTimeout = tmout_ms;
        }

        protected override void DeviceWriteLine(string cmd)
        {
            // Up to three attempts. After three timeouts the loop ends and the method returns
            // normally with the line unsent. Other exceptions leave at once.
            int retry = 3;
            while (retry > 0)
            {
                try
                {
                    _sp.WriteLine(cmd);
                }
                catch (TimeoutException e)
                {
                    Console.WriteLine("************TIMEOUT EXCEPTION!!" + e);
                    retry--;
                    _tx_timeouts++;
                    continue;
                }
                break;
                
            }
        }

        protected override string DeviceReadLine()
        {
            return _sp.ReadLine();
        }

        protected override string DeviceRead()
        {
            // Waits the full read timeout first, then returns whatever is buffered, which can be
            // an empty string.
            Thread.Sleep(_read_timeout_ms);
            return _sp.ReadExisting();
        }

        protected override void DeviceWriteBytes(byte[] data)
        {
            // Same three-attempt timeout loop as DeviceWriteLine, but it sends the whole array at
            // once.
            int retry= 3;
            while (retry > 0)
            {
                try
                {
                    _sp.Write(data, 0, data.Length);
                }
                catch (TimeoutException e)
                {
                    Console.WriteLine("************TIMEOUT EXCEPTION!!" + e);
                    retry--;
                    _tx_timeouts++;
                    continue;
                }
                break;
            }
        }

        protected override bool DeviceReadByte(out byte data)
        {
            int i = _sp.ReadByte();
            // In the default unchecked context, -1 casts to 255, so data is meaningful only when
            // the method returns true.
            data = (byte)i;
            if (i == -1)
            {
                Console.WriteLine("End of stream!, timeout is " + _read_timeout_ms.ToString());
            }
            return (i == -1 ? false : true );
        }
        protected override string DeviceName()
        {
            return "Serial:" + _port;
        }
        public override bool Equals(object obj)
        {
            Console.WriteLine("In serial equals");
            var c = obj as SerialConnection;
            if (c == null) return false;
            // Requires the same runtime type as well as base equality, then the same baud rate and
            // port name.
            return base.Equals(obj) && _baud == c._baud && _port == c._port;
        }
        public override int GetHashCode()
        {
            // Mixes in the same baud and port that Equals compares, so objects that compare equal
            // also share that part of the hash.
            return base.GetHashCode() ^ _baud ^ _port.GetHashCode();

        }
    }
}
