// Stand-in for FTDI's FTD2XX_NET wrapper of the D2XX driver (not served by any registry), with only the
// members SCPI/USBConnection.cs calls. There is no USB here: when the environment variable
// FTDI_STANDIN_PORT holds a TCP port, the stand-in lists one FT232H with the EEPROM values USBConnection
// checks, and the open "device" moves its bytes to and from 127.0.0.1 at that port, where the adapter
// stand-in (stubs/AdapterStandIn) serves its console. Without the variable no device is listed.
using System;
using System.Net.Sockets;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_UNKNOWN = 3, FT_DEVICE_232H = 8
        }

        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION(string message) : base(message) { }
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT232H_EEPROM_STRUCTURE
        {
            public ushort VendorID, ProductID;
            public string Manufacturer, ManufacturerID, Description, SerialNumber;
            public ushort MaxPower;
            public bool SelfPowered, RemoteWakeup, PullDownEnable, PowerSaveEnable;
        }

        const string Serial = "FTSTANDIN";
        Socket _sock;

        static string Port { get { return Environment.GetEnvironmentVariable("FTDI_STANDIN_PORT"); } }

        public bool IsOpen { get { return _sock != null; } }

        public FT_STATUS SetVIDPID(uint vid, uint pid)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = string.IsNullOrEmpty(Port) ? 0u : 1u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            if (string.IsNullOrEmpty(Port))
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            list[0] = new FT_DEVICE_INFO_NODE { Flags = 2, Type = FT_DEVICE.FT_DEVICE_232H, ID = 0x04036014, LocId = 0x11,
                                                SerialNumber = Serial, Description = "USB <-> Serial Converter" };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            int port;
            if (index != 0 || !int.TryParse(Port, out port))
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            try
            {
                _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _sock.NoDelay = true;
                _sock.Connect("127.0.0.1", port);
            }
            catch (SocketException)
            {
                _sock = null;
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (_sock == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            _sock.Close();
            _sock = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE ee)
        {
            if (_sock == null)
                throw new FT_EXCEPTION("Device not open");
            ee.VendorID = 0x0403;
            ee.ProductID = 0x6014;
            ee.Manufacturer = "FTDI";
            ee.ManufacturerID = "FT";
            ee.Description = "USB <-> Serial Converter";
            ee.SerialNumber = Serial;
            ee.MaxPower = 500;
            ee.PullDownEnable = true;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetSerialNumber(out string serial)
        {
            serial = Serial;
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetBaudRate(uint baud)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetDataCharacteristics(byte bits, byte stop, byte parity)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetFlowControl(ushort fc, byte xon, byte xoff)
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        public FT_STATUS SetTimeouts(uint read_ms, uint write_ms)
        {
            if (_sock == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            _sock.ReceiveTimeout = (int)read_ms;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(string data, int len, ref uint written)
        {
            return Write(Encoding.ASCII.GetBytes(data), len, ref written);
        }

        public FT_STATUS Write(byte[] data, int len, ref uint written)
        {
            try
            {
                written = (uint)_sock.Send(data, 0, len, SocketFlags.None);
                return FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return _sock == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// Like D2XX, a read that times out returns FT_OK with fewer bytes than asked for.
        /// </summary>
        public FT_STATUS Read(byte[] buf, uint count, ref uint read)
        {
            read = 0;
            if (_sock == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            try
            {
                while (read < count)
                {
                    int n = _sock.Receive(buf, (int)read, (int)(count - read), SocketFlags.None);
                    if (n == 0)
                        return FT_STATUS.FT_IO_ERROR;
                    read += (uint)n;
                }
            }
            catch (SocketException e)
            {
                if (e.SocketErrorCode != SocketError.TimedOut && e.SocketErrorCode != SocketError.WouldBlock)
                    return FT_STATUS.FT_IO_ERROR;
            }
            return FT_STATUS.FT_OK;
        }
    }
}
