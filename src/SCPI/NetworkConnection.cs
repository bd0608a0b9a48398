/*
 * Talks to a SCPI instrument over TCP. Connect opens the socket and wraps its stream in a Latin-1
 * writer and reader. It then checks that a SCPI parser is listening by sending a command the
 * parser will not know and expecting error -113 back. Line traffic goes through SendLine and
 * ReceiveLine and raw traffic through SendRawBytes and ReceiveRawByte, all reporting outcomes
 * through DoEvent. Every read first waits on a socket Poll bounded by the read timeout, which
 * OverrideReceiveTimeout can replace until RestoreReceiveTimeout. Connect moves _state from
 * Disconnected through Connecting_SCPI to Connected_SCPI or back, and only Connected_SCPI allows
 * Disconnect.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Insight;

namespace SCPI
{
    public class NetworkConnection : Connection
    {
        private int _read_timeout_ms;
        /// <summary>
        /// Replacement read timeout in milliseconds. The value -1 means no override is active, and
        /// reads then fall back to _read_timeout_ms.
        /// </summary>
        private int _override_tmout_ms;
        private IPAddress _addr;
        private int _port;
        private TcpClient _client_socket;
        private StreamWriter sw = null;
        private NetworkStream ns;
        private StreamReader sr = null;
        private String _name_prefix;

        public String IPAddress { get { return _addr.ToString(); } }

        /// <summary>
        /// Guards only the check-and-set of _state at the start of Connect, so two overlapping
        /// calls cannot both pass it. The rest of the connect runs outside the lock.
        /// </summary>
        private object _connect_lock = new object();

        public NetworkConnection(IPAddress addr, int port, int read_timeout_ms, string device_name, string name_prefix)
        {
            _addr = addr;
            _port = port;
            _read_timeout_ms = read_timeout_ms;
            _override_tmout_ms = -1;
            _device_name = device_name;
            _name_prefix = name_prefix;
            this.sw = null;
            this.sr = null;
        }

        public override bool IsConnected()
        {
            // Both must hold: the base class's own check and the TcpClient flag, which reflects
            // the socket as of its last operation rather than a live probe.
            return base.IsConnected() && _client_socket.Connected;
        }

        public override bool Connect()
        {
            // First step is to establish connection at network level:
            string failmessage = null;
            bool connect_failed = false;
            bool refused = false;

            // Make sure we're not in the middle of connecting or disconnecting

            lock (_connect_lock)
            {
                // Any state but Disconnected means another connect is under way or the link is
                // already up. The call is refused without touching the existing socket or streams.
                if (_state != State.Disconnected)
                {
                    connect_failed = true;
                    refused = true;
                }
                else
                {
                    _state = State.Connecting_SCPI;
                }
            }

            if (!connect_failed)
            {
                DoEvent(Event.Values.Connect_INFO, "5,Opening connection..");

                _client_socket = new TcpClient();

                try
                {
                    // Blocks until the TCP connect succeeds or fails. The catch below reports the
                    // SocketException code, bad address or port arguments, or disposal. Any other
                    // exception only marks the attempt as failed.
                    _client_socket.Connect(_addr, _port);
                    ns = _client_socket.GetStream();
                    // Latin-1 maps each byte to the char of the same value, so raw bytes pass both
                    // ways unchanged.
                    sw = new StreamWriter(ns, Encoding.GetEncoding("ISO-8859-1"));
                    sr = new StreamReader(ns, Encoding.GetEncoding("ISO-8859-1"));
                    // AutoFlush sends each write onto the network at once, and every WriteLine
                    // ends in a bare \n.
                    sw.AutoFlush = true;
                    sw.NewLine = "\n";
                }
                catch (Exception e)
                {
                    if (e is SocketException)
                    {
                        DoEvent(Event.Values.Connect_INFO, "100, Connection failed (code " + ((SocketException)e).ErrorCode.ToString() + ")");
                    }
                    else if (e is ArgumentNullException || e is ArgumentOutOfRangeException)
                    {
                        DoEvent(Event.Values.Connect_INFO, "100, Connection failed - invalid arguments");
                    }
                    else if (e is ObjectDisposedException)
                    {
                        DoEvent(Event.Values.Connect_INFO, "100, Connection failed - internal error" + e);
                    }
                    connect_failed = true;
                }
            }

            if (!connect_failed)
            {
                // Now try to confirm connection at scpi level
                // Send an empty message, then check the response
                _override_tmout_ms = 1000;
                // The handshake read is capped at 1000 ms through the override, which is cleared
                // again afterwards. "Hello" is not a SCPI command, so a SCPI parser answers with
                // the standard -113 Undefined header error checked for below. Any other reply
                // counts as SCPI not running.
                WriteLine("Hello");
                string result = ReceiveLine(false);
                _override_tmout_ms = -1;
                // A null here means nothing arrived within the 1000 ms or the read failed.
                if (result != null)
                {
                    if (result.Contains("**ERROR: -113, \"Undefined header\""))
                    {
                        DoEvent(Event.Values.Connect_INFO, "95, SCPI is running");
                        _state = State.Connected_SCPI;
                    }
                    else
                    {
                        failmessage = "\nSCPI not running on " + _device_name + "\n\nA software upgrade may be required";
                        DoEvent(Event.Values.Connect_INFO, "95, SCPI failed");
                    }
                }
                else
                {
                    failmessage = "\nCommunication with the " + _device_name + " has stopped\n\nPlease reset your " + _device_name + " and try again";
                    DoEvent(Event.Values.Connect_INFO, "100, The " + _device_name + " is uncommunicative");
                }
            }

            if (_state == State.Connected_SCPI)
            {
                DoEvent(Event.Values.Connect_OK, "Connected to the " + _device_name);
            }
            else
            {
                // Every failure path but a refused call closes the socket and resets the state to
                // Disconnected, so Connect can be retried. A refused call leaves the link to the
                // call that holds it.
                if (!refused)
                {
                    _client_socket.Close();
                    _state = State.Disconnected;
                }

                // Send generic failure reason if nothing else to say
                if (failmessage == null)
                {
                    failmessage = "\nCommunication with " + _device_name + " failed\n\nPlease reset your " + _device_name + " and try again";
                }
                // The refused path also ends here and reports Connect_FAIL with the generic
                // message. The connection that caused the refusal stays as it was.
                DoEvent(Event.Values.Connect_FAIL, failmessage);
            }

            return _state == State.Connected_SCPI;
        }

        public override bool Disconnect()
        {
            // Only a fully connected link can be disconnected. An attempt still in Connecting_SCPI
            // is reported as not connected.
            if (_state == State.Connected_SCPI)
            {
                _client_socket.Close();
                _state = State.Disconnected;

                // The is-test is false for null, so it also skips disposal when the writer was
                // never created or was already released.
                if (this.sw is IDisposable)
                {
                    this.sw.Dispose();
                    this.sw = null;
                }

                if (this.sr is IDisposable)
                {
                    this.sr.Dispose();
                    this.sr = null;
                }

                DoEvent(Event.Values.Disconnect_OK, "Disconnected from the " + _device_name + " OK");
                return true;
            }
            else
            {
                DoEvent(Event.Values.Disconnect_FAIL, "The " + _device_name + " is not connected");
                return false;
            }
        }

        public override bool IsUSB()
        {
            return false;
        }

        protected override bool SendLine(string cmd)
        {
            if (WriteLine(cmd))
            {
                DoEvent(Event.Values.Send_OK, ">" + cmd);
                return true;
            }
            else
            {
                DoEvent(Event.Values.Send_FAIL, "Send: \"" + cmd + "\" FAIL");
                return false;
            }
        }

        /// <summary>
        /// ReadLine turns every failure into null, so a timeout, a closed peer and a read error all
        /// surface here as the TimeoutException below. All three are reported as Receive_TIMEOUT,
        /// and the result is null in each case. TrimEnd shapes only the logged text; the returned
        /// string is not trimmed.
        /// </summary>
        protected override string ReceiveLine(bool InhibitEvents)
        {
            string result = null;
            try
            {
                result = ReadLine();
                if (result == null)
                {
                    throw new TimeoutException("Socket read timed out");
                }
                if (!InhibitEvents)
                {
                    DoEvent(Event.Values.Receive_OK, "<" + result.TrimEnd('\r', '\n'));
                }
            }
            catch (Exception e)
            {
                if (!InhibitEvents)
                {
                    if (e is TimeoutException)
                    {
                        DoEvent(Event.Values.Receive_TIMEOUT, "Receive TIMEOUT");

                    }
                    else
                    {
                        DoEvent(Event.Values.Receive_FAIL, "Receive FAILED with " + e);
                    }
                }
            }

            return result;
        }

        protected override bool SendRawBytes(byte[] data)
        {
            // Before sending, every byte already waiting is read and discarded until ReadByte
            // fails. The last attempt waits out the full read timeout, so each call costs at least
            // one timeout period, for example 1000 ms with that timeout.
            byte read_data;
            while (ReadByte(out read_data)) {};

            if (!WriteBytes(data))
            {
                return false;
            }

            DoEvent(Event.Values.Send_OK, ">" + data.ToString());
            return true;
        }

        protected override bool ReceiveRawByte(out byte b)
        {
            return ReadByte(out b);
        }

        public override string Name()
        {
            return _name_prefix + " ("+_addr.ToString() + ":" + _port.ToString() + ")";
        }

        protected override void OverrideReceiveTimeout(int tmout_ms)
        {
            // Negative values are ignored, which keeps -1 free as the no-override marker. Zero is
            // accepted and makes each Poll return at once.
            if (tmout_ms >= 0)
            {
                _override_tmout_ms = tmout_ms;
            }
        }

        protected override void RestoreReceiveTimeout()
        {
            _override_tmout_ms = -1;
        }

        public override bool Equals(System.Object obj)
        {
            System.Console.WriteLine("In network equals");
            if (obj == null)
                return false;
            // Equality needs the base class's verdict plus matching port, address and Name().
            // Because Name() includes the prefix, two links to the same endpoint with different
            // prefixes are not equal.
            NetworkConnection other = obj as NetworkConnection;
            if (other == null)
                return false;

            else
                return base.Equals(obj) && other._port == _port && other._addr.Equals(_addr) && other.Name().Equals(Name());
        }

        public override int GetHashCode()
        {
            // Mixes the base hash with the configured default read timeout.
            return base.GetHashCode() ^ _read_timeout_ms;
        }

        // Wrappers for socket functions

        private bool WriteLine(string cmd)
        {
            try
            {
                // Any write exception is logged and turned into false, including one from a closed
                // socket or from a writer that Disconnect has set to null.
                sw.WriteLine(cmd);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to write to network socket\n" + e);
                return false;
            }

            return true;
        }

        private string ReadLine()
        {
            string retval = null;
            // Uses the override if one is set, else the default. For example, override -1 and
            // default 2000 give 2000 ms, which Poll below takes as 2,000,000 microseconds.
            int tmout = (_override_tmout_ms == -1) ? _read_timeout_ms : _override_tmout_ms;
            try
            {
                // The reader may already hold the next line, which a Poll of the socket does not
                // see. It is peeked at without blocking: with nothing held it gives -1 or throws,
                // and the Poll waits as before.
                bool held = false;
                _client_socket.Client.Blocking = false;
                try { held = sr.Peek() >= 0; } catch (IOException) { }
                _client_socket.Client.Blocking = true;
                // Poll also returns true when the peer has closed, and sr.ReadLine then yields
                // null at end of stream. A false Poll throws the timeout, which the outer catch
                // absorbs into a null result.
                if (held || _client_socket.Client.Poll(tmout * 1000, SelectMode.SelectRead))
                {
                    if (_client_socket.Connected)
                    {
                        retval = sr.ReadLine();
                    }
                }
                else
                {
                    throw new TimeoutException("Socket read timed out");
                }
            }
            catch (Exception) { }
            return retval;
        }

        private bool WriteBytes(byte[] data)
        {
            try
            {
                // Each byte goes out as the char with the same code, which Latin-1 encodes back to
                // that byte. With AutoFlush on, each char is flushed on its own.
                foreach (byte b in data)
                {
                    sw.Write((char)b);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to write to network socket\n" + e);
                return false;
            }

            return true;
        }

        private bool ReadByte(out byte data)
        {
            int tmout = (_override_tmout_ms == -1) ? _read_timeout_ms : _override_tmout_ms;

            try
            {
                // Uses the same timeout choice and Poll as ReadLine but reads one char from the
                // reader. Because the reader decodes Latin-1, the char code is the original byte
                // value.
                if (_client_socket.Client.Poll(tmout * 1000, SelectMode.SelectRead))
                {
                    int value = sr.Read();
                    // A value of -1 means end of stream. That case and every exception fall
                    // through to data 0 and a false result.
                    if (value >= 0)
                    {
                        data = (byte)value;
                        return true;
                    }
                }
                else
                {
                    throw new TimeoutException("Socket read timed out");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to read from network socket\n" + e);
            }
            data = 0;
            return false;
        }
    }
}
