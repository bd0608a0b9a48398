/*
 * Drives an FTDI FT232H USB-to-serial adapter through the FTD2XX_NET wrapper, supplying the open,
 * close, timeout, read and write steps that the ConsoleConnection overrides require. OpenDevice
 * lists the attached FTDI devices and opens each one that matches the expected type, ID and
 * description. It keeps the first whose EEPROM settings pass its checks and which accepts the baud
 * rate and line settings. That device stays open in _ftdi_device for all later calls. Reads fetch
 * one byte per driver call, so SetDeviceReadTimeout governs how long each one waits. Write
 * failures are only logged, while failures to open become ConnectionException.
 */
using System;
using FTD2XX_NET;
using FT_STATUS = FTD2XX_NET.FTDI.FT_STATUS;

namespace SCPI
{
    class USBConnection : ConsoleConnection
    {
        private FTD2XX_NET.FTDI _ftdi_device;
        private int _baud;
        /// <summary>
        /// Filled by OpenDevice with one node per device counted by GetNumberOfDevices.
        /// PrintDeviceList walks it using _device_count.
        /// </summary>
        private FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] _ftdi_device_list;
        private UInt32 _device_count;

        /// <summary>
        /// _read_timeout_ms belongs to the base class and takes part in Equals and GetHashCode
        /// here. A failure to create the FTDI wrapper is logged and rethrown as
        /// ConnectionException, so no instance exists without a device object.
        /// </summary>
        public USBConnection(int baud, int read_timeout_ms) : base()
        {
            _read_timeout_ms = read_timeout_ms;
            _baud = baud;
            _device_count = 0;

            try
            {
                _ftdi_device = new FTD2XX_NET.FTDI();
            }
            catch (FTD2XX_NET.FTDIException e)
            {
                System.Console.WriteLine(e.ToString());
                throw new ConnectionException("Couldn't create FTDI device");
            }
        }

        protected override void OpenDevice()
        {
            // Closes any handle still held, so each scan starts from a closed device.
            if (_ftdi_device.IsOpen)
            {
                System.Console.WriteLine("Closing previously open device!");
                _ftdi_device.Close();
            }

            FT_STATUS status;

            // Sort out VID/PID override for device on Linux
            // Override for device on Linux, MacOS
            if (LanviVel.Host.IsUnix())
            {
                // On Unix hosts the driver is told to look for vendor 0x403 and product 0x6014.
                // The ID filter below checks the same pair as the single value 0x0403_6014, with
                // the vendor in the upper 16 bits.
                status = _ftdi_device.SetVIDPID(0x403, 0x6014);
                if (status != FT_STATUS.FT_OK)
                {
                    System.Console.WriteLine("Failed to set VIDPID (error " + status.ToString() + ")");
                    throw new ConnectionException("FTDI device cannot be opened!");
                }
            }

            /* Get the number of devices attached and print them out */
            status = _ftdi_device.GetNumberOfDevices(ref _device_count);

            if (status != FT_STATUS.FT_OK)
            {
                System.Console.WriteLine("Failed to get number of devices");
                throw new ConnectionException("FTDI device cannot be opened!");
            }

            // Zero devices is a hard failure rather than an empty scan.
            if (_device_count == 0)
            {
                System.Console.WriteLine("No FTDI devices detected!");
                throw new ConnectionException("FTDI device cannot be opened!");
            }

            _ftdi_device_list = new FTDI.FT_DEVICE_INFO_NODE[_device_count];

            // The list is printed whether or not it was read successfully. A failed read then
            // throws in the else branch below.
            status = _ftdi_device.GetDeviceList(_ftdi_device_list);
            PrintDeviceList();

            if (status == FT_STATUS.FT_OK)
            {
                // Candidates are opened in turn, and each failure after OpenByIndex closes the
                // device again and moves to the next index. A device is left open only through the
                // return on success.
                for (uint i = 0; i < _device_count; i++)
                {
                    /* Find devices that are worth checking out */
                    if (_ftdi_device_list[i].Type == FTDI.FT_DEVICE.FT_DEVICE_232H &&
                        _ftdi_device_list[i].ID == 0x0403_6014                     &&
                        _ftdi_device_list[i].Description == "USB <-> Serial Converter")
                    {
                        System.Console.WriteLine("Found suspected adapter at idx" + i.ToString());
                        /* Open this device and query it's EEPROM */
                        status = _ftdi_device.OpenByIndex(i);
                        if (status != FT_STATUS.FT_OK)
                        {
                            System.Console.WriteLine("Failed to open device");
                            continue;
                        }

                        FTDI.FT232H_EEPROM_STRUCTURE eeprom_data = new FTDI.FT232H_EEPROM_STRUCTURE();
                        try
                        {
                            // Reads the EEPROM into eeprom_data. An FT_EXCEPTION thrown here
                            // counts as a failed candidate, the same as a bad status.
                            status = _ftdi_device.ReadFT232HEEPROM(eeprom_data);
                        }
                        catch (FTDI.FT_EXCEPTION)
                        {
                            System.Console.WriteLine("Exception thrown when calling ReadFT232REEPROM");
                            _ftdi_device.Close();
                            continue;
                        }

                        if (status != FT_STATUS.FT_OK)
                        {
                            System.Console.WriteLine("Failed to read device EEPROM (error " + status.ToString() + ")");
                            _ftdi_device.Close();
                            continue;
                        }
                        else
                        {
                            // A device passes only if every one of these fields matches. For
                            // example, MaxPower 100 or PullDownEnable false rejects it, and its
                            // full EEPROM is printed before closing.
                            if (eeprom_data.Manufacturer != "FTDI" || /* Check manufacturer */
                                eeprom_data.MaxPower != 500        || /* Make sure we're set to max current */
                                eeprom_data.SelfPowered            || /* Not currently set to self powered */
                                eeprom_data.RemoteWakeup           || /* We don't support remote wakeup */
                                !eeprom_data.PullDownEnable        || /* All the pulldowns should be enabled */
                                eeprom_data.PowerSaveEnable           /* We seriously don't want power save mode */
                               )
                            {
                                System.Console.WriteLine("Failed EEPROM checks, closing device!");
                                PrintEEPROM((int)i, eeprom_data);
                                _ftdi_device.Close();
                                continue;
                            }
                            else
                            {
                                System.Console.WriteLine("Confirmed adapter at idx" + i.ToString());
                                // The int baud is cast to unsigned and passed to the driver as
                                // given.
                                status = _ftdi_device.SetBaudRate((uint)_baud);
                                if (status != FT_STATUS.FT_OK)
                                {
                                    System.Console.WriteLine("Failed to set Baud rate (error " + status.ToString() + ")");
                                    _ftdi_device.Close();
                                    continue;
                                }

                                if (!SetDeviceCharacteristics(8,  /* 8 bits per character */
                                                              0,  /* 1 stop bit */
                                                              0,  /* no parity */
                                                              0,  /* no fc channel */
                                                              0,  /* no Xon */
                                                              0)) /* no Xoff */
                                {
                                    System.Console.WriteLine("Failed to set up FTDI device!");
                                    _ftdi_device.Close();
                                    continue;
                                }
                                // Returns with the device still open; every later read, write and
                                // DeviceName call uses this handle.
                                return;
                            }
                        }
                    }
                }
            }
            else
            {
                System.Console.WriteLine("Couldn't read device list!");
                throw new ConnectionException("FTDI device cannot be opened!");
            }

            // Reached when the list was read but no index passed every check, including when no
            // device matched the filter at all.
            System.Console.WriteLine("Couldn't find adapter!");

            throw new ConnectionException("FTDI device cannot be opened!");
        }

        protected override void CloseDevice()
        {
            _ftdi_device.Close();
        }

        protected override void SetDeviceReadTimeout(int tmout_ms)
        {
            // Values under 20 ms are raised to 20, so 0 or 5 becomes 20. The second argument sets
            // the write timeout to 0. A driver error is only logged.
            if (tmout_ms < 20)
            {
                tmout_ms = 20;
            }

            FT_STATUS status = _ftdi_device.SetTimeouts((uint)tmout_ms, 0);
            if (status != FT_STATUS.FT_OK)
            {
                System.Console.WriteLine("Failed to set timeouts (error " + status.ToString() + ")");
            }
        }

        protected override void DeviceWriteLine(string cmd)
        {
            FT_STATUS status;
            UInt32 data_written = 0;

            // The newline is added here, so callers pass the command without a terminator. The
            // length sent includes it: "*IDN?" goes out as 6 characters.
            cmd += "\n";
            status = _ftdi_device.Write(cmd, cmd.Length, ref data_written);
            if (status != FT_STATUS.FT_OK)
            {
                System.Console.WriteLine("Failed to write (error " + status.ToString() + ")");
            }
        }

        protected override void DeviceWriteBytes(byte[] data)
        {
            FT_STATUS status;
            UInt32 data_written = 0;

            // Sends the array as it is, with no terminator appended, unlike DeviceWriteLine.
            status = _ftdi_device.Write(data, data.Length, ref data_written);
            if (status != FT_STATUS.FT_OK)
            {
                System.Console.WriteLine("Failed to write (error " + status.ToString() + ")");
            }
        }

        protected override bool DeviceReadByte(out byte data)
        {
            UInt32 data_read = 0;
            byte[] output = new byte[1];

            // The driver status is not checked; only the count decides. On a timeout nothing is
            // read, the new array still holds 0, and the method returns false with data 0.
            _ftdi_device.Read(output, 1, ref data_read);
            data = output[0];

            return data_read == 1;
        }

        protected override string DeviceReadLine()
        {
            byte[] data_read = new byte[1];
            char c;
            UInt32 num_read = 0;
            string received_line = "";

            // Collects one byte per Read until a \n arrives and keeps the \n in the result, so
            // bytes O, K, \n give "OK\n". Convert.ToChar keeps each byte's value as the char code.
            // A Read that returns no byte within the device timeout throws TimeoutException, and
            // the partial line is dropped.
            do
            {
                _ftdi_device.Read(data_read, 1, ref num_read); // Note that the Read method is overloaded, so can read string or byte array data

                if (num_read == 1)
                {
                    c = Convert.ToChar(data_read[0]);
                    received_line += c.ToString();
                }
                else
                {
                    throw new TimeoutException();
                }
            }
            while (c != '\n');

            return received_line;
        }

        protected override string DeviceRead()
        {
            byte[] data_read = new byte[1];
            char c;
            UInt32 num_read = 0;
            string received_line = "";

            // Keeps reading until one Read comes back empty, so it always waits out one full
            // device timeout. It returns every byte collected, or an empty string if none came,
            // and never throws on timeout.
            do
            {
                _ftdi_device.Read(data_read, 1, ref num_read);

                if (num_read == 1)
                {
                    c = Convert.ToChar(data_read[0]);
                    received_line += c.ToString();
                }
            }
            while (num_read > 0);

            return received_line;
        }

        protected override string DeviceName()
        {
            string serial;
            // Note: This should already be open because we should have checked device
            // serial numbers when opening the device. If it likely isn't
            // then return <unknown> as the serial number
            if (_ftdi_device.IsOpen)
            {
                // Return the serial number of the device
                _ftdi_device.GetSerialNumber(out serial);
            }
            else
            {
                serial = "<unknown>";
            }
            return "USB FTDI:" + serial;
        }

        /// <summary>
        /// Applies the data settings, then flow control, stopping at the first driver error. A
        /// false result makes OpenDevice close the candidate and try the next one.
        /// </summary>
        private bool SetDeviceCharacteristics(byte data_bits, byte stop_bits, byte parity,
                                              UInt16 fc, byte xon, byte xoff)
        {
            FT_STATUS status;
            status = _ftdi_device.SetDataCharacteristics(data_bits, stop_bits, parity);
            if (status != FT_STATUS.FT_OK)
            {
                System.Console.WriteLine("Failed to set data characteristics (error " + status.ToString() + ")");
                return false;
            }
            status = _ftdi_device.SetFlowControl(fc, xon, xoff);
            if (status != FT_STATUS.FT_OK)
            {
                System.Console.WriteLine("Failed to set flow control (error " + status.ToString() + ")");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Print to stdout information about attached FTDI devices
        /// </summary> 
        private void PrintDeviceList()
        {
            // Walks the first _device_count entries, the same length OpenDevice gave the array.
            for (int i = 0; i < _device_count; i++)
            {
                PrintDevice(i, _ftdi_device_list[i]);
            }
        }

        /// <summary>
        /// Print to stdout information about given FTDI device
        /// </summary>
        /// <param name="idx">Index of device to print</param>
        /// <param name="ftdi_device">FTDI device to print out</param>
        private void PrintDevice(int idx, FTDI.FT_DEVICE_INFO_NODE ftdi_device)
        {
            System.Console.WriteLine("  Device Index: " + idx.ToString());
            // Flags, ID and location ID are printed in lowercase hex without a 0x prefix.
            System.Console.WriteLine("  Flags: " + String.Format("{0:x}", ftdi_device.Flags));
            System.Console.WriteLine("  Type: " + ftdi_device.Type.ToString());
            System.Console.WriteLine("  ID: " + String.Format("{0:x}", ftdi_device.ID));
            System.Console.WriteLine("  Location ID: " + String.Format("{0:x}", ftdi_device.LocId));
            System.Console.WriteLine("  Serial Number: " + ftdi_device.SerialNumber.ToString());
            System.Console.WriteLine("  Description: " + ftdi_device.Description.ToString());
            System.Console.WriteLine("");
        }

        /// <summary>
        /// Print to stdout a full dump of the EEPROM data for given device
        /// </summary>
        /// <param name="idx">Index of device to print</param>
        /// <param name="eeprom_data">EEPROM data to print out</param>
        private void PrintEEPROM(int idx, FTDI.FT232H_EEPROM_STRUCTURE eeprom_data)
        {
            System.Console.WriteLine("  EEPROM Contents for device at index: " + idx.ToString());
            System.Console.WriteLine("  Vendor ID: " + String.Format("{0:x}", eeprom_data.VendorID));
            System.Console.WriteLine("  Product ID: " + String.Format("{0:x}", eeprom_data.ProductID));
            System.Console.WriteLine("  Manufacturer: " + eeprom_data.Manufacturer);
            System.Console.WriteLine("  Manufacturer ID: " + eeprom_data.ManufacturerID);
            System.Console.WriteLine("  Description: " + eeprom_data.Description);
            System.Console.WriteLine("  Serial Number: " + eeprom_data.SerialNumber);
            System.Console.WriteLine("  Max Power: " + eeprom_data.MaxPower.ToString() + "mA");
            System.Console.WriteLine("  Self Powered: " + eeprom_data.SelfPowered.ToString());
            System.Console.WriteLine("  Remote Wakeup Enabled: " + eeprom_data.RemoteWakeup.ToString());
            System.Console.WriteLine("  Pull down enable: " + eeprom_data.PullDownEnable.ToString());
            System.Console.WriteLine("  Power save enable: " + eeprom_data.PowerSaveEnable.ToString());
            System.Console.WriteLine("");
        }

        public override bool Equals(System.Object obj)
        {
            System.Console.WriteLine("In USB equals");
            // Null or any other type gives false through the as-cast. Otherwise the base verdict,
            // baud and read timeout must all agree.
            USBConnection other = obj as USBConnection;
            if (other == null)
                return false;

            else
                return base.Equals(obj) && _baud == other._baud && _read_timeout_ms == other._read_timeout_ms;
        }

        public override int GetHashCode()
        {
            // XOR lets equal values cancel: with baud 9600 and timeout 9600, those two terms add
            // nothing to the base hash.
            return base.GetHashCode() ^ _baud ^ _read_timeout_ms;
        }
    }
}
