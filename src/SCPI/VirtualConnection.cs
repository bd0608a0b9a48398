/*
 * Simulates a connection without hardware by forwarding every send and receive to a Dummy, which
 * Connect creates anew on each successful attempt. From Disconnected, Connect always succeeds
 * after a 200 ms pause and emits the same progress and success events as a real link. The
 * receive-timeout overrides do nothing.
 */
using System;
using System.Threading;
using Insight;

namespace SCPI
{
    public class VirtualConnection : Connection
    {
        private int _read_timeout_ms;
        private Dummy _dummy;

        private object _connect_lock = new object();

        public VirtualConnection(int read_timeout_ms)
        {
            _read_timeout_ms = read_timeout_ms;
        }

        public override bool Connect()
        {
            // non-blocking attempt to connect if there is no existing connection attempt in progress

            lock (_connect_lock)
            {
                // The lock covers only the state check-and-set. A call made while connecting or
                // connected returns false at once, with no events.
                if (_state != State.Disconnected)
                {
                    return false;

                }

                _state = State.Connecting_SCPI;
            }
            // Created after the state check, so a refused call keeps the current Dummy.
            _dummy = new Dummy();

            DoEvent(Event.Values.Connect_INFO, "5,Opening connection..");
            System.Threading.Thread.Sleep(200);

            DoEvent(Event.Values.Connect_INFO, "95, SCPI is running");
            _state = State.Connected_SCPI;
            DoEvent(Event.Values.Connect_OK, "Connected to Adapter");

            return true;

        }

        public override bool Disconnect()
        {
            if (_state == State.Connected_SCPI)
            {
                // Only the state changes here. The Dummy is kept until the next Connect replaces
                // it.
                _state = State.Disconnected;
                DoEvent(Event.Values.Disconnect_OK, "Disconnected from Adapter OK");
                return true;
            }
            else
            {
                DoEvent(Event.Values.Disconnect_FAIL, "Adapter is not connected");
                return false;
            }
        }

        public override bool IsVirtual()
        {
            return true;
        }

        public override bool IsUSB()
        {
            return false;
        }

        protected override bool SendLine(string cmd)
        {

            // Reports Send_OK and returns true whatever the Dummy does with the command.
            _dummy.Send(cmd);
            DoEvent(Event.Values.Send_OK, ">" + cmd);
            return true;
        }

        protected override string ReceiveLine(bool InhibitEvents)
        {

            // A null reply raises no event and is passed back as null. InhibitEvents is not
            // consulted, so a non-null reply is always reported.
            string resp = _dummy.Receive();
            if (resp != null)
            {
                DoEvent(Event.Values.Receive_OK, "<" + resp.TrimEnd('\r', '\n')); // Trim \r before returning so checks later on work
            }
            return resp;

        }

        protected override bool SendRawBytes(byte[] data)
        {
            return _dummy.SendRawBytes(data);
        }

        protected override bool ReceiveRawByte(out byte b)
        {
            return _dummy.ReceieveRawByte(out b);
        }

        public override string Name()
        {
            return "Virtual (Demo)";
        }

        protected override void OverrideReceiveTimeout(int tmout_ms)
        {
        }

        protected override void RestoreReceiveTimeout()
        {
        }

        public override bool Equals(System.Object obj)
        {
            System.Console.WriteLine("In virtual equals");
            if (obj == null)
                return false;
            // Any two VirtualConnections that the base class deems equal are equal; the read
            // timeout is not compared.
            VirtualConnection other = obj as VirtualConnection;
            if (other == null)
                return false;

            else
                return base.Equals(obj);

        }

        public override int GetHashCode()
        {
            // Mixes the base hash with the read timeout, which is the only field besides the
            // Dummy.
            return base.GetHashCode() ^ _read_timeout_ms;
        }

    }
}
