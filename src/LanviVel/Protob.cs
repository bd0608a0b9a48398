/*
 * Sends a firmware file to a bootloader over an SCPI connection using YMODEM, and converts device
 * resources between hex SCPI blocks, protobuf messages and display values. YModemTransfer.Do runs
 * the upload in a fixed order. It checks bootloader mode, reads the whole file into memory and
 * sends "loady", then waits for the receiver's banner and 'C'. Next it sends a descriptor block
 * and the CRC-protected data blocks, then EOT, and closes the batch with an empty descriptor
 * block. The CoAP helpers turn "#h"-prefixed hex text into byte arrays, which the CoAP* wrapper
 * classes parse into protobuf messages and serialize back. CoAPResource attaches names, units and
 * scaling to known resource paths, and CoAPResourceNode links resources into a tree.
 */
using LanviVel.Protob.Gatedrive;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;


namespace LanviVel
{
    /// <summary>
    /// Holds the state for one upload: the file bytes and length filled by ReadFile, and the block
    /// count computed by StartTransfer, which the later steps read. Do calls the steps in the order
    /// these fields require.
    /// </summary>
    public class YModemTransfer
    {
        SCPI.Connection _conn;
        string _fn;
        /// <summary>
        /// Whole file contents, read by ReadFile and sliced into data blocks by BuildDataBlock.
        /// </summary>
        byte[] _payload;
        /// <summary>
        /// Counts the descriptor block as block 0 plus every data block, so data blocks are
        /// numbered 1 to _num_blocks - 1.
        /// </summary>
        int _num_blocks;
        int _file_len;
        /// <summary>
        /// Event kind used for progress reports; None turns reporting off.
        /// </summary>
        Insight.Event.Values _evt;

        /// <summary>
        /// Creates a transfer with progress events turned off.
        /// </summary>
        public YModemTransfer(SCPI.Connection conn, string fn)
        {
            _conn = conn;
            _fn = fn;
            _evt = Insight.Event.Values.None;
        }

        public YModemTransfer(SCPI.Connection conn, string fn, Insight.Event.Values evt)
        {
            _conn = conn;
            _fn = fn;
            _evt = evt;
        }

        /// <summary>
        /// Runs the whole upload and returns true only if every step succeeds. The do/while(false)
        /// acts as a block that a failing step leaves with break, reaching return false after
        /// logging which step failed. ReadFile is not guarded here, so a file that cannot be read
        /// throws Insight.FileAccessException out of this method.
        /// </summary>
        public bool Do()
        {
            String resp;
            do
            {
                Evt(1, "Checking connection mode..");
                if (!_conn.IsConnectedBLD())
                {
                    Console.WriteLine("YMODEM Do(): Err 1");
                    break;
                }

                Evt(3, "Reading file " + _fn + "..");
                // Must run before StartTransfer, which derives the block count from _file_len.
                ReadFile();

                Evt(5, "Starting transfer");
                if (!StartTransfer())
                {
                    Console.WriteLine("YMODEM Do(): Err 2");
                    break;
                }

                if (!DoTransfer())
                {
                    Console.WriteLine("YMODEM Do(): Err 3");
                    break;
                }

                if (!FinishTransfer())
                {
                    Console.WriteLine("YMODEM Do(): Err 4");
                    break;
                }

                if (!FinishSession())
                {
                    Console.WriteLine("YMODEM Do(): Err 5");
                    break;
                }

                // Drains and logs whatever text the device sends after the session ends, until
                // ReceiveResp returns null.
                while ((resp = _conn.ReceiveResp(true)) != null)
                {
                    Console.WriteLine("Postxfer got: \"" + resp + "\"");
                }

                return true;
            } while (false);

            return false;
        }

        /// <summary>
        /// Reports progress as the text "progress, info", e.g. Evt(3, "Reading file x..") raises
        /// "3, Reading file x..". The steps in Do use 1, 3 and 5, and DoTransfer covers 20 to 80.
        /// </summary>
        void Evt(int progress, string info)
        {
            if (_evt != Insight.Event.Values.None)
                Insight.Event.RaiseEvent(_evt, String.Format("{0}, {1}", progress, info));
        }

        void ReadFile()
        {
            try
            {
                // _file_len is the stream length cast to int, and exactly that many bytes are read
                // into _payload.
                using (FileStream f = new FileStream(_fn, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader reader = new BinaryReader(f))
                    {
                        _file_len = (int)f.Length;
                        _payload = reader.ReadBytes(_file_len);
                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Let the user know what went wrong.
                Console.WriteLine(e.Message + "\n Cannot open file.");
                // Wraps any failure, such as a missing file or denied access, so callers see a
                // single exception type.
                throw new Insight.FileAccessException(e.Message);
            }
        }

        bool StartTransfer()
        {
            Console.WriteLine("YMODEM: Start Transfer");

            // Integer division, plus one for the descriptor block, plus one more for a partial
            // last block. A file of two and a half blocks gives 2 + 1 + 1 = 4, a file of exactly
            // two blocks gives 3, and an empty file gives 1, so no data blocks are sent.
            _num_blocks = _file_len / YMODEMConstants.BlockSize + 1;
            _num_blocks += (_file_len % YMODEMConstants.BlockSize) > 0 ? 1 : 0;
            // Asks the bootloader to enter YMODEM receive mode. Success needs the exact banner
            // text in the reply followed by a 'C' byte, which is the receiver's request to start
            // sending with CRC checks.
            _conn.SendCmd("loady");
            String resp = _conn.ReceiveResp(true);
            byte b;

            return ((resp != null)
                    && (resp.Contains("## Ready for binary (ymodem) download to 0x28000000 at 115200 bps"))
                    && _conn.ReceiveByte(out b, true)
                    && (b == 'C'));
        }

        /// <summary>
        /// Sends the descriptor block (sequence 0), then data blocks 1 to _num_blocks - 1, stopping
        /// at the first block SendBlock cannot get acknowledged. Progress maps block i to 20 + i *
        /// 60 / _num_blocks, so block 5 of 10 reports 50.
        /// </summary>
        bool DoTransfer()
        {
            byte[] block;
            Stopwatch stopwatch;
            string timestr;

            timestr = "";
            stopwatch = new Stopwatch();
            stopwatch.Start();

            Console.WriteLine("YMODEM: Send Descriptor..");
            block = BuildFirstBlock();
            if (!SendBlock(block))
            {
                Console.WriteLine("DoTransfer: Failed on first block!");
                return false;
            }

            Console.WriteLine("YMODEM: Send Data..");
            for (int i = 1; i < _num_blocks; i++)
            {
                // Every tenth block the stopwatch holds the time of the last ten blocks; their
                // per-block average times the blocks left gives the estimate. For example, 2000 ms
                // over ten blocks with 90 blocks left gives 200 × 90 = 18000 ms, shown as 00m:18s.
                // No estimate appears before block 10, and the first window also includes the
                // descriptor block.
                if (i % 10 == 0)
                {
                    stopwatch.Stop();
                    TimeSpan ts;
                    ts = TimeSpan.FromMilliseconds((long)((stopwatch.ElapsedMilliseconds / 10f) * (_num_blocks - i)));
                    timestr = string.Format("  Estimated Time Remaining: {0:D2}m:{1:D2}s", ts.Minutes, ts.Seconds);
                    stopwatch.Restart();
                }

                Evt(20 + (int)(i / (1.0f * _num_blocks) * 60), "Transfering file " +
                    System.IO.Path.GetFileName(_fn) + "..." + timestr);

                Console.WriteLine("Sending Block {0} of {1} ({2}%)", i, _num_blocks, (i / (1.0f * _num_blocks)) * 100);
                // Block i carries file bytes from offset (i - 1) * BlockSize; the cast to byte
                // makes the sequence number wrap to 0 after 255, since it occupies one byte of the
                // frame.
                block = BuildDataBlock((byte)i, (i - 1) * YMODEMConstants.BlockSize);
                if (!SendBlock(block))
                {
                    Console.WriteLine("DoTransfer: Failed on block: " + i);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends EOT and waits for an ACK, up to TxRetries sends in all; a timeout or any other
        /// byte counts as a failed try. The do/while sends at least once even when TxRetries is
        /// zero or less.
        /// </summary>
        bool FinishTransfer()
        {
            int tries = YMODEMConstants.TxRetries;
            byte rx;
            byte[] tx = { YMODEMConstants.EOT };

            Console.WriteLine("YMODEM: Finish Transfer");

            do
            {
                tries--;
                Console.WriteLine("FinishTransfer: Sending EOT attempt:" + (YMODEMConstants.TxRetries - tries));
                _conn.SendBytes(tx);
                if (_conn.ReceiveByte(out rx, true))
                {
                    if (rx == YMODEMConstants.ACK)
                        return true;
                }

                /**
                 * There is no way to disambiguate spurious response while waiting for the YMODEM
                 * receiver to respond with an ACK or C to a data block or EOT, so we always assume
                 * it is the response/ACK we want to see.
                 * 
                 * If this all goes horribly wrong, the text on the console should provide a hint
                 * as to what has gone wrong.
                 * */
            } while (tries > 0);

            return false;
        }

        /// <summary>
        /// After EOT the receiver asks for the next file with 'C', and this method answers with an
        /// empty descriptor block, which ends the YMODEM batch. Bytes other than 'C' are logged and
        /// skipped. The loop ends when no byte arrives within the 5000 timeout or once the block
        /// has been sent.
        /// </summary>
        bool FinishSession()
        {
            byte rx;

            while (true)
            {
                Console.WriteLine("YMODEM: Finish session.");
                if (!_conn.ReceiveByte(out rx, 5000, true))
                    break;

                if (rx == 'C')
                {
                    byte[] block = BuildEndSessionBlock();
                    if (!SendBlock(block))
                    {
                        Console.WriteLine("FinishSession failed!\n");
                        return false;
                    }

                    else
                    {
                        return true;
                    }
                }
                else
                {
                    Console.WriteLine("Got spurious char " + rx);
                }
            }

            Console.WriteLine("Failed to get C!");

            return false;
        }

        /// <summary>
        /// Sends a block, then reads replies until one decides the outcome: ACK returns true, 'C'
        /// is ignored and reading continues, and any other byte or a timeout breaks out to resend.
        /// It makes TxRetries sends in all, at least one, before returning false.
        /// </summary>
        bool SendBlock(byte[] block)
        {
            int retries = YMODEMConstants.TxRetries;
            byte resp;

            do
            {
                retries -= 1;
                _conn.SendBytes(block);

                while (true)
                {
                    if (!_conn.ReceiveByte(out resp, 5000, true))
                    {
                        Console.WriteLine("Receive byte failed");
                        break;
                    }

                    if (resp == YMODEMConstants.ACK)
                    {
                        return true;
                    }
                    else if (resp == 'C')
                    {
                        /**
                         * At this point in the session we have already transmitted two(?) 'C's;
                         * one to start the session and one to request the first data block.  The
                         * third 'C' is a spurious response from the YModem receiver.  We have
                         * no way of knowing if the receiver has NACK'd an individual data block.
                         * 
                         * Although the YModem spec requires a NACK (<0x15> to be sent when an
                         * invalid packet is received, the GateDrive Bootloader does work with it.
                         * 
                         * Since we expect to be doing blind firmware updates, which entail closing
                         * the Bootloader COM port when finished, we'll likely close the port
                         * prior seeing any NACK. */
                        Console.WriteLine("Consuming spurious C!"); 
                    }
                    else
                    {
                        Console.WriteLine("SendBlock: Received response: " + resp);
                        break;
                    }
                }

                if (retries > 0)
                    Console.WriteLine("SendBlock: Retrying (" + retries + " retries left)");
            } while (retries > 0);

            return false;
        }

        /// <summary>
        /// Frame layout: start byte, sequence number, its complement (255 - seq, so seq 1 gives
        /// 254), BlockSize data bytes from offset 3, then two CRC bytes written by CRCBlock. A
        /// short final chunk is padded with CPMEOF; if 100 bytes remain, data bytes 100 to
        /// BlockSize - 1 are padding.
        /// </summary>
        byte[] BuildDataBlock(byte seq, int payload_idx)
        {
            // The data area and the two trailing CRC bytes only line up when PduSize is BlockSize
            // + 5 (3 header bytes plus 2 CRC bytes).
            byte[] block = new byte[YMODEMConstants.PduSize];
            block[0] = YMODEMConstants.PduStartByte;
            block[1] = seq;
            block[2] = (byte)(255 - seq);
            int length = Math.Min(YMODEMConstants.BlockSize, _file_len - payload_idx);
            Array.Copy(_payload, payload_idx, block, 3, length);
            for (int i = length; i < YMODEMConstants.BlockSize; i++)
            {
                block[i + 3] = YMODEMConstants.CPMEOF;
            }

            CRCBlock(block);
            return block;
        }

        byte[] BuildFirstBlock()
        {
            return BuildDescriptorBlock(false);
        }

        byte[] BuildEndSessionBlock()
        {
            return BuildDescriptorBlock(true);
        }

        /// <summary>
        /// Builds block 0 of a transfer. With empty false, the data area holds the file name, a
        /// NUL, the decimal length and a space, with the rest zero; with empty true it is all zero,
        /// the null name that closes the session. For "fw.bin" of 12345 bytes, the copy loop runs i
        /// from 3 to 6 + 5 + 2 + 3 = 16, placing the 13 characters in bytes 3 to 15.
        /// </summary>
        byte[] BuildDescriptorBlock(bool empty)
        {
            int i = 3;

            byte[] block = new byte[YMODEMConstants.PduSize];
            block[0] = YMODEMConstants.PduStartByte;   // <STX>
            block[1] = 0;
            block[2] = 255;

            if (!empty)
            {
                string ls = _file_len.ToString();
                char[] fn = (Path.GetFileName(_fn)).ToCharArray();
                // Scratch buffer for the text; the name, the length digits and the two separators
                // must fit its 1024 characters or the copies throw.
                char[] ld = new char[1024];

                // File name followed by file length
                fn.CopyTo(ld, 0);
                ld[fn.Length] = '\0';
                ls.CopyTo(0, ld, fn.Length + 1, ls.Length);
                ld[fn.Length + ls.Length + 1] = ' ';

                // Copy into image
                for (; i < fn.Length + ls.Length + 2 + 3; i++)
                {
                    block[i] = (byte)ld[i - 3];
                }
            }

            // Fill rest with zeroes
            for (; i < 1024; block[i++] = 0) ;

            CRCBlock(block);
            return block;
        }

        /// <summary>
        /// Computes the CRC from CRCSeed over the data area only, from byte 3 up to but not
        /// including the last two bytes, so the header is not covered. It stores the result high
        /// byte first in those last two bytes.
        /// </summary>
        void CRCBlock(byte[] block)
        {
            int i = 3;
            ushort crc = YMODEMConstants.CRCSeed;

            for (; i < block.Length - 2; i++)
            {
                crc = UpdateCRC(block[i], crc);
            }
            block[block.Length - 2] = (byte)(crc >> 8);
            block[block.Length - 1] = (byte)(crc);
        }

        /// <summary>
        /// Folds one byte into a 16-bit CRC, most significant bit first, with polynomial 0x1021.
        /// The byte is XORed into the high byte; then, for each of 8 bits, the value shifts left
        /// and is XORed with 0x1021 whenever its top bit was set before the shift.
        /// </summary>
        ushort UpdateCRC(byte c, ushort crc)
        {
            ushort i;

            crc = (ushort)(crc ^ (c << 8));
            for (i = 0; i < 8; i++)
            {
                if ((crc & 0x8000) > 0)
                    crc = (ushort)((crc << 1) ^ 0x1021);
                else
                    crc = (ushort)(crc << 1);
            }

            return crc;
        }
    }

    /// <summary>
    /// Helpers for the "#h" hex block text, the unlock handshake, NTP timestamps and NALP mode
    /// conversion.
    /// </summary>
    public static class CoAP
    {
        /// <summary>
        /// Drops the two-character prefix, reads the rest as hex pairs and decodes them as ASCII,
        /// so "#h4869" gives "Hi". Unlike SCPIBlockToByteArray it has no length check, so an odd
        /// number of hex digits makes Substring throw on the last pair.
        /// </summary>
        public static string SCPIBlockToString(this string block)
        {
            block = block.Remove(0, 2).ToUpper();
            byte[] bytes = Enumerable.Range(0, block.Length)
                    .Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(block.Substring(x, 2), 16))
                    .ToArray();
            string s = Encoding.ASCII.GetString(bytes);
            Console.WriteLine("output is " + s);
            return s;
        }

        /// <summary>
        /// Inverse of SCPIBlockToString: "Hi" becomes "#h4869". Convert.ToByte throws
        /// OverflowException for characters above 255, and characters from 128 to 255 are encoded
        /// but do not decode back through ASCII.
        /// </summary>
        public static string StringToSCPIBlock(String s)
        {
            string r = "#h";
            var chars = s.ToCharArray();

            foreach (char c in chars)
            {
                r += Convert.ToByte(c).ToString("X2");
            }

            return r;
        }

        /// <summary>
        /// Accepts only non-null text of even length at least 2, meaning a two-character prefix
        /// plus whole hex pairs. "#h" yields an empty array, and non-hex digits make Convert.ToByte
        /// throw FormatException. Anything else is logged and returns null, which the wrapper
        /// constructors below pass straight to their parsers.
        /// </summary>
        public static byte[] SCPIBlockToByteArray(this string block)
        {
            if (block != null && block.Length >= 2 && ((block.Length % 2) == 0))
            {
                block = block.Remove(0, 2).ToUpper();
                return Enumerable.Range(0, block.Length)
                    .Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(block.Substring(x, 2), 16))
                    .ToArray();
            }
            else
            {
                Console.WriteLine("Suspicious SCPI block: \"" + block + "\"");
                if (block != null)
                    Console.WriteLine("Length: " + block.Length);

                return null;
            }
        }

        /// <summary>
        /// Writes uppercase hex after the "#h" prefix: {0x08, 0xFF} gives "#h08FF", and an empty
        /// array gives "#h".
        /// </summary>
        public static string ByteArrayToSCPIBlock(byte[] array)
        {
            string block = "#h";

            foreach (byte b in array)
            {
                block += b.ToString("X2");
            }

            return block;
        }

        /// <summary>
        /// Reads the unlock code for a port, encrypts it with XXTEA under the default key and
        /// writes the result back. It returns false when the code is not 16 bytes. Otherwise it
        /// returns whether the last request issued succeeded: the write when the read worked, or
        /// the failed read itself.
        /// </summary>
        public static bool UnlockGD(SCPI.Connection conn, int port_id)
        {
            SCPI.Request req = new SCPI.GetUnlockCodeRequest(conn, port_id);
            var res = (SCPI.GetUnlockCodeRequestResult)req.Do();

            if (req.Succeeded)
            {
                var code = res.UnlockCode;

                Console.WriteLine("Unlock code read ok");

                if (code.Length == 16)
                {
                    var scrambled = new byte[16];
                    Xxtea.XXTEA.EncryptBytes(code, scrambled, 0, 16, Insight.EncryptionKeys.Default);
                    req = new SCPI.PutUnlockCodeRequest(conn, port_id, scrambled);
                    req.Do();
                }
                else
                {
                    return false;
                }

            }

            return req.Succeeded;
        }

        /// <summary>
        /// Same handshake, passing the retry count and timeout to both the read and the write
        /// request.
        /// </summary>
        public static bool UnlockGD(SCPI.Connection conn, int port_id, int retries, int tmout_ms)
        {
            SCPI.Request req = new SCPI.GetUnlockCodeRequest(conn, port_id, retries, tmout_ms);
            var res = (SCPI.GetUnlockCodeRequestResult)req.Do();

            if (req.Succeeded)
            {
                var code = res.UnlockCode;

                Console.WriteLine("Unlock code read ok");

                if (code.Length == 16)
                {
                    var scrambled = new byte[16];
                    Xxtea.XXTEA.EncryptBytes(code, scrambled, 0, 16, Insight.EncryptionKeys.Default);
                    req = new SCPI.PutUnlockCodeRequest(conn, port_id, scrambled, retries, tmout_ms);
                    req.Do();
                }
                else
                {
                    return false;
                }
            }

            return req.Succeeded;
        }

        public enum NalpMode
        {
            Disabled,
            Filtered,
            Unfiltered,
            Unknown
        }

        public enum BootCause
        {
            ProgrammingRequest,
            BadApplicationCRC,
            RepeatedResets,
            None,
            BootloaderForced,
            CPRSucceeded,
            CPRRejected,
            CPRFailed,
            Unknown
        }

        /// <summary>
        /// Index of each firmware image under /sys/image/N.
        /// </summary>
        public static class ImageType
        {
            public const int Application = 1;
        }

        public enum SystemMode
        {
            Normal,
            Unlocked,
            Reprog,
            ReprogLocked,
            Unknown
        }

        /// <summary>
        /// Counts from 1900-01-01: whole seconds become ticks, and the fraction is scaled by 233 /
        /// 100000 into ticks, with the ulong product keeping the multiply from overflowing. Seconds
        /// 3600 with fraction 2145922746 give 36000000000 + 4999999 ticks, i.e. 01:00:00.4999999 on
        /// 1900-01-01.
        /// </summary>
        public static DateTime NTPToDateTime(this timestamp ts)
        {
            var time = new DateTime(1900, 01, 1);
            long ticks = ts.Seconds * TimeSpan.TicksPerSecond;
            long frac = (long)((ulong)ts.Fraction * 233ul) / 100000;

            ticks += frac;

            return time.AddTicks(ticks);
        }

        /// <summary>
        /// Inverse of NTPToDateTime: whole seconds since 1900-01-01, plus the sub-second ticks
        /// scaled by 100000 / 233. Half a second (5000000 ticks) gives fraction 2145922746, which
        /// converts back to 4999999 ticks, so a round trip can lose a tick. Times at or before the
        /// epoch become 0 seconds and 0 fraction.
        /// </summary>
        public static timestamp DateTimetoNTP(this DateTime time)
        {
            var pb_ts = new timestamp();
            var ntp = new DateTime(1900, 1, 1);

            if (time > ntp)
            {
                var ts = time - ntp;
                pb_ts.Seconds = (uint)(ts.Ticks / TimeSpan.TicksPerSecond);
                pb_ts.Fraction = (uint)(((ts.Ticks % TimeSpan.TicksPerSecond) * 100000) / 233);
            }
            else
            {
                pb_ts.Seconds = pb_ts.Fraction = 0;
            }

            return pb_ts;
        }

        /// <summary>
        /// Unfiltered and any other value, including Unknown, map to the protobuf Raw mode.
        /// </summary>
        public static nalp_mode.Types.Nalp_Mode GetPBNalpMode(this NalpMode mode)
        {
            switch (mode)
            {
                case NalpMode.Disabled:
                    return nalp_mode.Types.Nalp_Mode.Disabled;

                case NalpMode.Filtered:
                    return nalp_mode.Types.Nalp_Mode.Filtered;

                case NalpMode.Unfiltered:
                default:
                    return nalp_mode.Types.Nalp_Mode.Raw;
            }
        }

        /// <summary>
        /// Raw and any unrecognised protobuf value map to Unfiltered, so Unknown is never returned.
        /// </summary>
        public static NalpMode GetCoAPNalpMode(this nalp_mode.Types.Nalp_Mode mode)
        {
            switch (mode)
            {
                case nalp_mode.Types.Nalp_Mode.Disabled:
                    return NalpMode.Disabled;

                case nalp_mode.Types.Nalp_Mode.Filtered:
                    return NalpMode.Filtered;

                case nalp_mode.Types.Nalp_Mode.Raw:
                default:
                    return NalpMode.Unfiltered;
            }
        }
    }

    /**
     *  These classes allow easy manipulation of CoAP::Resources
     * */
    public class CoAPUInt64
    {
        /// <summary>
        /// The wrapped protobuf message; Value reads and writes it directly, and Block serializes
        /// its current state.
        /// </summary>
        LanviVel.Protob.Gatedrive.uinteger64 _u;

        public ulong Value { get { return _u.Value; } set { _u.Value = value; } }

        /// <summary>
        /// Serializes into a buffer sized by CalculateSize, so the array holds exactly the encoded
        /// message, then hex-encodes it with the "#h" prefix; the other wrappers below use the same
        /// pattern.
        /// </summary>
        public string Block
        {
            get
            {
                byte[] b = new byte[_u.CalculateSize()];
                var cos = new CodedOutputStream(b);
                _u.WriteTo(cos);
                return CoAP.ByteArrayToSCPIBlock(b);
            }
        }

        /// <summary>
        /// Decodes the hex block and parses the bytes as a uinteger64 message.
        /// </summary>
        public CoAPUInt64(string block)
        {
            _u = LanviVel.Protob.Gatedrive.uinteger64.Parser.ParseFrom(CoAP.SCPIBlockToByteArray(block));
        }

        public CoAPUInt64(ulong v)
        {
            _u = new uinteger64();
            _u.Value = v;
        }
    }

    public class CoAPInteger
    {
        /// <summary>
        /// Wrapped integer message, read and written through Value and Block like CoAPUInt64.
        /// </summary>
        LanviVel.Protob.Gatedrive.integer _v;

        public int Value { get { return _v.Value; } set { _v.Value = value; } }

        public string Block
        {
            get
            {
                byte[] b = new byte[_v.CalculateSize()];
                var cos = new CodedOutputStream(b);
                _v.WriteTo(cos);
                return CoAP.ByteArrayToSCPIBlock(b);
            }
        }

        public CoAPInteger(string block)
        {
            _v = LanviVel.Protob.Gatedrive.integer.Parser.ParseFrom(CoAP.SCPIBlockToByteArray(block));
        }

        public CoAPInteger(int v)
        {
            _v = new integer();
            _v.Value = v;
        }
    }

    public class CoAPIntegerArray
    {
        LanviVel.Protob.Gatedrive.integer_array _v;

        /// <summary>
        /// The getter returns a copy, so changing the returned array leaves the message unchanged;
        /// the setter replaces all values.
        /// </summary>
        public int[] Values { get { return _v.Value.ToArray(); } set { _v.Value.Clear(); _v.Value.Add(value); } }

        public string Block
        {
            get
            {
                byte[] b = new byte[_v.CalculateSize()];
                var cos = new CodedOutputStream(b);
                _v.WriteTo(cos);
                return CoAP.ByteArrayToSCPIBlock(b);
            }
        }

        public CoAPIntegerArray(string block)
        {
            _v = LanviVel.Protob.Gatedrive.integer_array.Parser.ParseFrom(CoAP.SCPIBlockToByteArray(block));
        }

        public CoAPIntegerArray(int[] v)
        {
            _v = new integer_array();
            _v.Value.Add(v);
        }
    }

    /// <summary>
    /// One captured value with its time. Valid is false only for instances made by the name-only
    /// constructor, whose Value is 0 and Timestamp is the default DateTime.
    /// </summary>
    public class CoAPCapParamProp
    {
        public string Name { get; private set; }
        public string Parent { get; private set; }
        public int Value { get; private set; }
        public DateTime Timestamp { get; private set; }
        public bool Valid { get; private set; }

        public CoAPCapParamProp(string name, string parent, int value, timestamp ntp)
        {
            Name = name;
            Parent = parent;
            Value = value;
            Timestamp = CoAP.NTPToDateTime(ntp);
            Valid = true;
        }

        /// <summary>
        /// Builds from a cap_param_prop block; Parent is not set here and stays null.
        /// </summary>
        public CoAPCapParamProp(string name, string block)
        {
            var cpp = cap_param_prop.Parser.ParseFrom(CoAP.SCPIBlockToByteArray(block));
            Name = name;
            Value = cpp.Value;
            Timestamp = CoAP.NTPToDateTime(cpp.Timestamp);
            Valid = true;
        }

        public CoAPCapParamProp(string name)
        {
            Name = name;
            Valid = false;
        }

        /// <summary>
        /// Prints a value line and a timestamp line, each prefixed with the parent name; the
        /// timestamp shows the long time string, three-digit milliseconds, then the short date.
        /// </summary>
        public void Print()
        {
            Console.WriteLine(Parent + ": " + Name + " value: " + Value);
            Console.WriteLine(Parent + ": " + Name + " timestamp: " +

                             String.Format(Timestamp.ToLongTimeString() + ":{0:D3} " +
                             Timestamp.ToShortDateString(), Timestamp.Millisecond));
        }
    }

    /// <summary>
    /// Groups the current, filtered, minimum and maximum readings of one parameter, parsed from a
    /// single cap_param_props block.
    /// </summary>
    public class CoAPCapParams
    {
        public enum Trend
        {
            None,
            Down,
            Up
        }

        public CoAPCapParamProp CurrentValue { get; private set; }
        public CoAPCapParamProp FilteredValue { get; private set; }
        public CoAPCapParamProp MinValue { get; private set; }
        public CoAPCapParamProp MaxValue { get; private set; }

        /// <summary>
        /// Reset and ValueTrend are settable flags that this class only stores.
        /// </summary>
        public bool Reset { get; set; }

        public Trend ValueTrend { get; set; }

        /// <summary>
        /// Yields the four readings in a fixed order: current, filtered, minimum, maximum.
        /// </summary>
        public IEnumerable<CoAPCapParamProp> Props
        {
            get
            {
                yield return CurrentValue;
                yield return FilteredValue;
                yield return MinValue;
                yield return MaxValue;
            }
        }

        /// <summary>
        /// A null block gives four invalid readings, so the properties are never null. A non-null
        /// block is parsed, and name becomes each reading's Parent.
        /// </summary>
        public CoAPCapParams(string name, string block)
        {
            if (block != null)
            {
                var cpps = LanviVel.Protob.Gatedrive.cap_param_props.Parser.ParseFrom(CoAP.SCPIBlockToByteArray(block));

                CurrentValue = new CoAPCapParamProp("Current value", name, cpps.Inst, cpps.InstTs);
                FilteredValue = new CoAPCapParamProp("Filtered value", name, cpps.Avg, cpps.AvgTs);
                MinValue = new CoAPCapParamProp("Minimum value", name, cpps.Min, cpps.MinTs);
                MaxValue = new CoAPCapParamProp("Maximum value", name, cpps.Max, cpps.MaxTs);
            }
            else
            {
                CurrentValue = new CoAPCapParamProp("Current value");
                FilteredValue = new CoAPCapParamProp("Filtered value");
                MinValue = new CoAPCapParamProp("Minimum value");
                MaxValue = new CoAPCapParamProp("Maximum value");
            }
        }

        public void Print()
        {
            CurrentValue.Print();
            FilteredValue.Print();
            MinValue.Print();
            MaxValue.Print();
        }
    }


    public class CoAPBoolean
    {
        /// <summary>
        /// Wrapped boolean message, read and written through Value and Block like the other
        /// wrappers.
        /// </summary>
        LanviVel.Protob.Gatedrive.boolean _b;

        public bool Value { get { return _b.Value; } set { _b.Value = value; } }

        public string Block
        {
            get
            {
                byte[] b = new byte[_b.CalculateSize()];
                var cos = new CodedOutputStream(b);
                _b.WriteTo(cos);
                return CoAP.ByteArrayToSCPIBlock(b);
            }
        }

        public CoAPBoolean(string block)
        {
            _b = LanviVel.Protob.Gatedrive.boolean.Parser.ParseFrom(CoAP.SCPIBlockToByteArray(block));
        }

        public CoAPBoolean(bool b)
        {
            _b = new boolean();
            _b.Value = b;
        }
    }

    public class CoAPResetCounters
    {
        LanviVel.Protob.Gatedrive.reset_counters _rc;
        /// <summary>
        /// Maps the short keys stored in the message to display names; Last translates in both
        /// directions through this table.
        /// </summary>
        readonly Dictionary<string, string> reset_names = new Dictionary<string, string>
        {
            { "sw", "Software Reset" },
            { "pwr_on", "Power On Reset" },
            { "wd", "Watchdog Reset" },
            { "lopwr", "Low Power Reset" },
            { "repeated", "Repeated Reset" },
        };

        public uint PowerOn { get { return _rc.PowerOn; } set { _rc.PowerOn = value; } }
        public uint Watchdog { get { return _rc.Watchdog; } set { _rc.Watchdog = value; } }
        public uint Software { get { return _rc.Software; } set { _rc.Software = value; } }
        public uint LowPower { get { return _rc.LowPower; } set { _rc.LowPower = value; } }
        public uint Repeated { get { return _rc.Repeated; } set { _rc.Repeated = value; } }
        /// <summary>
        /// The getter maps a known key to its display name and returns an unknown key as stored.
        /// The setter expects a display name: "Watchdog Reset" stores "wd", while a key such as
        /// "wd" or any unmatched text stores "unknown".
        /// </summary>
        public string Last
        {
            get
            {
                try
                {
                    return reset_names[_rc.Last];
                }
                catch (KeyNotFoundException)
                {
                    return _rc.Last;
                }
            }
            set
            {
                _rc.Last = GetResetKeyFromName(value);
            }
        }

        public string Block
        {
            get
            {
                byte[] b = new byte[_rc.CalculateSize()];
                var cos = new CodedOutputStream(b);
                _rc.WriteTo(cos);
                return CoAP.ByteArrayToSCPIBlock(b);
            }
        }

        public CoAPResetCounters(string block)
        {
            _rc = LanviVel.Protob.Gatedrive.reset_counters.Parser.ParseFrom(CoAP.SCPIBlockToByteArray(block));
        }

        /// <summary>
        /// last is a display name, converted to its key the same way as the Last setter.
        /// </summary>
        public CoAPResetCounters(uint power_on, uint watchdog, uint software, uint low_power, uint repeated, string last)
        {
            _rc = new reset_counters();
            _rc.PowerOn = power_on;
            _rc.Watchdog = watchdog;
            _rc.Software = software;
            _rc.LowPower = low_power;
            _rc.Repeated = repeated;
            _rc.Last = GetResetKeyFromName(last);
        }

        /// <summary>
        /// Reverse lookup by linear scan over the table; returns "unknown" when no display name
        /// matches.
        /// </summary>
        string GetResetKeyFromName(string name)
        {
            foreach (var kvp in reset_names)
            {
                if (kvp.Value == name)
                {
                    return kvp.Key;
                }
            }

            return "unknown";
        }
    }

    /// <summary>
    /// Display data for one resource: a raw integer is multiplied by Scaling, shown with
    /// DecimalPlaces decimals and followed by Units.
    /// </summary>
    public class ResourceDescr
    {
        public ResourceDescr(string name, string units, double scaling, int decimal_places)
        {
            Name = name;
            Units = units;
            Scaling = scaling;
            DecimalPlaces = decimal_places;
        }

        public string Name { get; private set; }
        public string Units { get; private set; }
        public double Scaling { get; private set; }
        public int DecimalPlaces { get; private set; }
    }

    public class CoAPResource
    {
        #region Description and Scaling Factors

        /// <summary>
        /// Descriptions keyed by full resource path; paths not listed are shown raw, under their
        /// own name and without units. For example, 400 with 2^-4 gives 25.00 °C, and 12340 with
        /// 0.001 gives 12.34 V.
        /// </summary>
        static Dictionary<string, ResourceDescr> _descrs = new Dictionary<string, ResourceDescr>
        {
            { "/data/int_temp",         new ResourceDescr("Board Temperature", "°C",  Math.Pow(2, -4), 2) },
            { "/data/i2c_temp",         new ResourceDescr("Board Temperature", "°C",  Math.Pow(2, -4), 2) },
            { "/data/vsupply",          new ResourceDescr("Supply Voltage", "V",      0.001,           2) },
            { "/data/device_therm0",    new ResourceDescr("Thermistor 0", "Ω",        1,               0) },
            { "/data/device_therm1",    new ResourceDescr("Thermistor 1", "Ω",        1,               0) },
            { "/data/device_therm2",    new ResourceDescr("Thermistor 2", "Ω",        1,               0) },
            { "/data/device_therm3",    new ResourceDescr("Thermistor 3", "Ω",        1,               0) },
            { "/data/vge_on",           new ResourceDescr("Vge(On)", "V",             0.001,           2) },
            { "/data/vge_off",          new ResourceDescr("Vge(Off)", "V",            0.001,           2) },
            { "/data/vce_on",           new ResourceDescr("Vce(On)", "V",             0.001,           2) },
            { "/data/vce_off",          new ResourceDescr("Vce(Off)", "V",            1,               0) },
            { "/data/ref_3v",           new ResourceDescr("3V Reference", "V",        8.056640625e-06, 3) },
            { "/data/pwm_high_time",    new ResourceDescr("PWM High Time", "μs",      1.0 / 100,       2) },
            { "/data/pwm_low_time",     new ResourceDescr("PWM Low Time", "μs",       1.0 / 100,       2) },
            { "/data/vce_turn_on_time", new ResourceDescr("Vce Turn On Time", "μs",   1.0 / 100,       2) },
            { "/data/vce_turn_off_time",new ResourceDescr("Vce Turn Off Time", "μs",  1.0 / 100,       2) },
            { "/data/gate_turn_on_time",new ResourceDescr("Gate Turn On Time", "μs",  1.0 / 100,       2) },
            { "/data/gate_turn_off_time",new ResourceDescr("Gate Turn Off Time", "μs",1.0 / 100,       2) },
        };

        /// <summary>
        /// Replacement descriptions for the thermistor paths, used instead of the raw-ohm entries
        /// in _descrs when the gate drive's NTC table is valid.
        /// </summary>
        static Dictionary<string, ResourceDescr> _alt_therm_descrs = new Dictionary<string, ResourceDescr>
        {
            { "/data/device_therm0",    new ResourceDescr("Thermistor 0", "°C",  Math.Pow(2, -4), 2) },
            { "/data/device_therm1",    new ResourceDescr("Thermistor 1", "°C",  Math.Pow(2, -4), 2) },
            { "/data/device_therm2",    new ResourceDescr("Thermistor 2", "°C",  Math.Pow(2, -4), 2) },
            { "/data/device_therm3",    new ResourceDescr("Thermistor 3", "°C",  Math.Pow(2, -4), 2) },
        };

        delegate bool UseAltDescr(Insight.GateDrive gd);

        /// <summary>
        /// Decides per path whether the alternative description applies; only paths listed here
        /// have one, and each must also appear in _alt_therm_descrs or the constructor's lookup
        /// throws.
        /// </summary>
        static Dictionary<string, UseAltDescr> _alt_delegates = new Dictionary<string, UseAltDescr>
        {
            { "/data/device_therm0",    new UseAltDescr(UseAltThermistor) },
            { "/data/device_therm1",    new UseAltDescr(UseAltThermistor) },
            { "/data/device_therm2",    new UseAltDescr(UseAltThermistor) },
            { "/data/device_therm3",    new UseAltDescr(UseAltThermistor) },
        };

        private bool _has_descr;
        private ResourceDescr _descr;

        private Insight.GateDrive _gd;
        private UseAltDescr _alt_descr_del;
        private ResourceDescr _alt_descr;

        /// <summary>
        /// The alternative thermistor description applies only while the gate drive has a valid
        /// NtcLut. It is checked on every formatting call, so the choice follows later changes to
        /// that table.
        /// </summary>
        static bool UseAltThermistor(Insight.GateDrive gd)
        {
            return ((gd.NtcLut != null) && (gd.NtcLut.Valid));
        }

        #endregion

        public string Name { get; private set; }
        public string FullPath { get; private set; }
        public string Interface { get; private set; }
        public CoAPResourceType Type { get; private set; }

        /// <summary>
        /// Looks up the description once by FullPath; when there is none, _descr stays null and the
        /// formatting methods fall back to the raw value.
        /// </summary>
        public CoAPResource(string name, string fullpath, string iface, CoAPResourceType type, Insight.GateDrive gd)
        {
            Name = name;
            FullPath = fullpath;
            Interface = iface;
            Type = type;

            _has_descr = _descrs.ContainsKey(FullPath);
            if (_has_descr)
            {
                _descr = _descrs[FullPath];
                if (_alt_delegates.ContainsKey(FullPath))
                {
                    _alt_descr_del = _alt_delegates[FullPath];
                    _alt_descr = _alt_therm_descrs[FullPath];
                }
                else
                {
                    _alt_descr_del = null;
                }
            }

            _gd = gd;
        }

        /// <summary>
        /// The description's display name when the path has one, else the resource's own name.
        /// </summary>
        public string FriendlyName
        {
            get { return _has_descr ? _descr.Name : Name; }
        }

        public string FormatValue(int value)
        {
            return FormatValue(value, false);
        }

        /// <summary>
        /// Picks the alternative description when its delegate says so, scales, and formats with
        /// fixed decimals plus units. device_therm0 at 800 gives "800Ω" without a valid NtcLut and
        /// "50.00°C" with one. Without a description, the plain integer text is returned.
        /// </summary>
        public string FormatValue(int value, bool no_units)
        {
            ResourceDescr d = _descr;
            if (_has_descr)
            {
                if (_alt_descr_del != null && _alt_descr_del(_gd))
                    d = _alt_descr;

                var unit = no_units ? "" : Units();
                double v = (float)value * d.Scaling;

                return v.ToString("F" + d.DecimalPlaces.ToString()) + unit;
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Makes the same choice as FormatValue but returns the unrounded scaled number, e.g. 12345
        /// for /data/vsupply gives about 12.345.
        /// </summary>
        public double ScaleValue(int value)
        {
            ResourceDescr d = _descr;
            if (_has_descr)
            {
                if (_alt_descr_del != null && _alt_descr_del(_gd))
                    d = _alt_descr;

                return d.Scaling * value;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Units from the description currently in effect, or empty text when the path has no
        /// description.
        /// </summary>
        public String Units()
        {
            if (_has_descr)
            {
                if (_alt_descr_del != null && _alt_descr_del(_gd))
                    return _alt_descr.Units;
                else
                    return _descr.Units;
            }
            else
            {
                return "";
            }
        }
    }

    public class CoAPResourceNode
    {
        /// <summary>
        /// The node's direct children in insertion order; lookups by name return the first match.
        /// </summary>
        List<CoAPResourceNode> _children;

        public CoAPResource Resource { get; private set; }

        /// <summary>
        /// A read-only view over the list, so later AddChild calls show through it.
        /// </summary>
        public ReadOnlyCollection<CoAPResourceNode> Children { get { return _children.AsReadOnly(); } }

        public CoAPResourceNode Parent { get; private set; }

        public bool IsResource { get; private set; }

        /// <summary>
        /// Parent is fixed here. AddChild neither sets it nor checks names, so the caller keeps the
        /// tree consistent, and duplicate names are possible.
        /// </summary>
        public CoAPResourceNode(string name, string fullpath, CoAPResourceNode parent, bool is_resource, string iface, CoAPResourceType type, Insight.GateDrive gd)
        {
            Resource = new CoAPResource(name, fullpath, iface, type, gd);
            _children = new List<CoAPResourceNode>();
            Parent = parent;
            IsResource = is_resource;
        }

        public void AddChild(CoAPResourceNode res)
        {
            _children.Add(res);
        }

        public int ChildCount()
        {
            return _children.Count();
        }

        public bool ChildExists(String name)
        {
            int x;
            return ChildExists(name, out x);
        }

        /// <summary>
        /// idx is the index of the first child whose resource Name matches, or -1 when none does.
        /// </summary>
        public bool ChildExists(String name, out int idx)
        {
            idx = _children.FindIndex(x => x.Resource.Name == name);
            return (!(idx == -1));
        }

        public bool GetChild(String name, out CoAPResourceNode child)
        {
            int idx;
            if (ChildExists(name, out idx))
            {
                child = _children[idx];
                return true;
            }
            else
            {
                child = null;
                return false;
            }
        }

        /// <summary>
        /// Returns null when no child has that name.
        /// </summary>
        public CoAPResourceNode GetChild(String name)
        {
            CoAPResourceNode c;
            return (GetChild(name, out c)) ? c : null;
        }
    }
}
