/*
 * Simulates three gate drives behind the demo adapter's COAP:REQ commands. CoAPRequest splits the
 * matched command and picks a drive. It then checks the path against the drive's mode: in Reprog
 * or ReprogLocked only the bootloader links and what lies below them answer. Finally it dispatches
 * to a getter or putter from _gets and _puts, which the static constructor extends with event and
 * measurement entries. Getters return a whole reply line, while putters return only a code that
 * Reply wraps. All state lives in the static Drive objects and is shared by every request, so a
 * mode change, unlock or erase affects every later call on that drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Google.Protobuf;
using LanviVel;
using LanviVel.Protob.Gatedrive;

namespace SCPI
{
    /// <summary>
    /// The gate drives of the demo adapter and the CoAP resources they answer through
    /// COAP:REQ:GET/PUT. Replies are "code,format,block,more,blocksize,#h&lt;hex&gt;" with codes written
    /// as 205 (content), 204 (changed), 400, 401, 403, 404 and 405.
    /// </summary>
    public partial class Dummy
    {
        /// <summary>
        /// Sizes in bytes, both whole multiples of BlockSize, which gives 256 application blocks
        /// and 64 UFM blocks.
        /// </summary>
        private const int AppSize = 32768;
        private const int UfmSize = 8192;
        private const int BlockSize = 128;

        /// <summary>
        /// One generator serves both the unlock challenges and the measurement noise in Wobble.
        /// </summary>
        private static readonly Random _rnd = new Random();
        /// <summary>
        /// The order fixes the index used by every per-event array in Drive and by EventSummary's
        /// mapping to the summary fields.
        /// </summary>
        private static readonly string[] _events = { "desat_type1", "desat_type2", "clamp", "undervolt" };

        /// <summary>
        /// Running statistics of one measurement on one drive, created on its first props read.
        /// </summary>
        private class Stat
        {
            public int Inst, Min, Max;
            public double Avg;
            public DateTime InstTs, AvgTs, MinTs, MaxTs;
            /// <summary>
            /// False until the first sample, which rebases min, max and average onto itself.
            /// </summary>
            public bool Sampled;
        }

        private class Drive
        {
            public int Port;
            public string Hdlc, IPv6, Serial;
            public string BldPart = "BLD-3001-A", PldPart = "PLD-1001-A", Product = "DEMO-GATEDRIVE";
            public mode.Types.Mode Mode = mode.Types.Mode.Normal;
            public boot_cause.Types.Cause Cause = boot_cause.Types.Cause.None;
            public bool Unlocked;
            public byte[] Challenge;
            /// <summary>
            /// Difference between the time last written to /sys/rtc_time and the host clock; reads
            /// add it back to the current time.
            /// </summary>
            public TimeSpan RtcOffset;
            /// <summary>
            /// Start of the current run; up_time counts from here and Restart moves it.
            /// </summary>
            public DateTime Booted = DateTime.Now;
            /// <summary>
            /// Reset counters reported by /sys/reset_counters; Restart increments Software and
            /// nothing else changes them here.
            /// </summary>
            public uint PowerOn = 3, Watchdog, Software = 1, LowPower, Repeated;
            public string LastReset = "Power On Reset";
            public double LifeCycles;
            public double Heat;
            /// <summary>
            /// Per event, indexed like _events: count since the last reset, lifetime count, and
            /// recurrence period in seconds.
            /// </summary>
            public uint[] EvCount, EvLifetime;
            public int[] EvEvery_s;
            /// <summary>
            /// Time up to which recurrences have been counted; all four start at construction.
            /// </summary>
            public DateTime[] EvMark = Enumerable.Repeat(DateTime.Now, 4).ToArray();
            public nalp_mode.Types.Nalp_Mode Nalp = nalp_mode.Types.Nalp_Mode.Filtered;
            public bool NalpDisable;
            public int AdcHold = 10;
            // NTC table as written, and the copy the last refresh applied.
            public int NtcN, LutN;
            /// <summary>
            /// Empty until written, and LutN stays 0 until a refresh accepts a table, so the
            /// thermistors report ohms.
            /// </summary>
            public int[] NtcR = new int[0], NtcT = new int[0], LutR = new int[0], LutT = new int[0];
            // The application starts with its part number (NUL-terminated), which it reports.
            public byte[] App = Encoding.ASCII.GetBytes("APP-2001-B\0").Concat(Enumerable.Range(11, AppSize - 11).Select(i => (byte)(i * 7))).ToArray();
            /// <summary>
            /// Cleared by an erase and set again once every block is rewritten; PutMode uses it to
            /// decide whether leaving the bootloader starts the application.
            /// </summary>
            public bool AppValid = true;
            /// <summary>
            /// Block numbers written since the last erase; a set, so rewriting the same block
            /// counts once.
            /// </summary>
            public HashSet<int> AppWritten = new HashSet<int>();
            // The UFM starts erased: the program finds no file system there and writes its own.
            public byte[] Ufm = Enumerable.Repeat((byte)0xFF, UfmSize).ToArray();
            /// <summary>
            /// Cached reply block built by ConfigBlock; null until the first build.
            /// </summary>
            public string Config;
            /// <summary>
            /// Keyed by measurement name, one entry per measurement read at least once.
            /// </summary>
            public Dictionary<string, Stat> Stats = new Dictionary<string, Stat>();

            /// <summary>
            /// Keeps the given arrays by reference, so each drive needs its own. Port 0 gives Hdlc
            /// "0x20" and serial "GD0000001".
            /// </summary>
            public Drive(int port, uint[] count, uint[] lifetime, int[] every_s, double life_cycles)
            {
                Port = port;
                Hdlc = "0x2" + port;
                IPv6 = "fe80::221:ff:fe00:" + (port + 1);
                Serial = "GD000000" + (port + 1);
                EvCount = count;
                EvLifetime = lifetime;
                EvEvery_s = every_s;
                LifeCycles = life_cycles;
            }
        }

        /// <summary>
        /// Three drives on ports 0..2. Each has events that recur every so many seconds (0: never).
        /// </summary>
        private static readonly Drive[] _drives =
        {
            new Drive(0, new uint[] { 0, 0, 1, 0 }, new uint[] { 2, 0, 5, 1 }, new[] { 0, 0, 60, 0 }, 1250000),
            new Drive(1, new uint[] { 0, 0, 0, 0 }, new uint[] { 0, 0, 3, 4 }, new[] { 0, 0, 0, 300 }, 480000),
            new Drive(2, new uint[] { 1, 0, 0, 0 }, new uint[] { 1, 1, 0, 0 }, new[] { 600, 0, 120, 0 }, 75000),
        };

        /// <summary>
        /// Resources a drive lists in both modes; in the bootloader only these (and what lies below
        /// them) answer.
        /// </summary>
        private static readonly string[] _bld_links =
        {
            "</.well-known/core>", "</sys/mode>", "</sys/unlock>", "</sys/boot_cause>", "</sys/app_part_number>",
            "</sys/bld_part_number>", "</sys/platform>", "</sys/product_code>", "</sys/reset_counters>",
            "</sys/image/1>;if=\"image\"", "</sys/image/3>;if=\"image\"",
        };

        /// <summary>
        /// A List rather than an array because the static constructor appends one link per event
        /// and per measurement.
        /// </summary>
        private static readonly List<string> _app_links = new List<string>
        {
            "</sys/rtc_time>", "</sys/up_time>", "</sys/pld_part_number>", "</settings/nalp_mode>", "</settings/nalp_disable>",
            "</settings/adc_hold_time>", "</settings/pld_refresh>", "</settings/ntc_cfg/nelems>", "</settings/ntc_cfg/resistances>",
            "</settings/ntc_cfg/temps>", "</settings/ntc_cfg/refresh>", "</data/event_summary>", "</data/life_cycle_count>",
        };

        /// <summary>
        /// Raw values of the measurements (units as the program scales them), before noise.
        /// </summary>
        private static readonly Dictionary<string, Func<Drive, double>> _measurements = new Dictionary<string, Func<Drive, double>>
        {
            { "int_temp", d => Wobble(16 * (28 + d.Port + d.Heat / 3), 4) },
            { "vsupply", d => Wobble(15000, 40) },
            { "device_therm0", d => Thermistor(d, 0) },
            { "device_therm1", d => Thermistor(d, 2) },
            { "vge_on", d => Wobble(15000, 30) },
            { "vge_off", d => Wobble(-8000, 30) },
            { "vce_on", d => Switching(d) ? Wobble(1500 + 10 * d.Heat, 40) : 0 },
            { "vce_off", d => Wobble(800, 4) },
            { "ref_3v", d => Wobble(372364, 150) },
            { "pwm_high_time", d => Switching(d) ? _width_s[d.Port, 0] * 1e8 : 0 },
            { "pwm_low_time", d => Switching(d) ? (_period_s - _width_s[d.Port, 0]) * 1e8 : 0 },
            { "vce_turn_on_time", d => Switching(d) ? Wobble(45, 3) : 0 },
            { "vce_turn_off_time", d => Switching(d) ? Wobble(60, 3) : 0 },
            { "gate_turn_on_time", d => Switching(d) ? Wobble(25, 2) : 0 },
            { "gate_turn_off_time", d => Switching(d) ? Wobble(30, 2) : 0 },
        };

        /// <summary>
        /// Builds the whole reply line; blk is the requested block, 0 when the request isn't a
        /// BLOCK form.
        /// </summary>
        private delegate string Getter(Drive d, int blk);
        /// <summary>
        /// Returns only the CoAP code; CoAPRequest wraps it with format 42 and the block number.
        /// </summary>
        private delegate int Putter(Drive d, int blk, byte[] payload);

        /// <summary>
        /// A path missing here answers 404 on GET. app_part_number reads App up to its first NUL,
        /// and Math.Max turns a missing NUL (as after an erase fills 0xFF) into an empty name.
        /// up_time is sent as an NTP time counted from 1900, so it carries the elapsed time rather
        /// than a date.
        /// </summary>
        private static readonly Dictionary<string, Getter> _gets = new Dictionary<string, Getter>
        {
            { "/.well-known/core", (d, b) => Text(String.Join(",", InBootloader(d) ? _bld_links : _bld_links.Concat(_app_links))) },
            { "/sys/mode", (d, b) => Content(new mode { Mode = d.Mode }) },
            { "/sys/unlock", (d, b) => NewChallenge(d) },
            { "/sys/boot_cause", (d, b) => Content(new boot_cause { Cause = d.Cause }) },
            { "/sys/rtc_time", (d, b) => Content(new timer { Timestamp = CoAP.DateTimetoNTP(DateTime.Now + d.RtcOffset) }) },
            { "/sys/up_time", (d, b) => Content(new timer { Timestamp = CoAP.DateTimetoNTP(new DateTime(1900, 1, 1) + (DateTime.Now - d.Booted)) }) },
            { "/sys/app_part_number", (d, b) => Text(Encoding.ASCII.GetString(d.App, 0, Math.Max(0, Array.IndexOf(d.App, (byte)0)))) },
            { "/sys/bld_part_number", (d, b) => Text(d.BldPart) },
            { "/sys/pld_part_number", (d, b) => Text(d.PldPart) },
            { "/sys/platform", (d, b) => Text(d.Product) },
            { "/sys/product_code", (d, b) => Text(d.Product) },
            { "/sys/reset_counters", (d, b) => Content(new CoAPResetCounters(d.PowerOn, d.Watchdog, d.Software, d.LowPower, d.Repeated, d.LastReset).Block) },
            { "/sys/image/1/valid", (d, b) => Content(new CoAPBoolean(d.AppValid).Block) },
            { "/sys/image/1/size", (d, b) => Content(new CoAPInteger(AppSize).Block) },
            { "/sys/image/1/data", (d, b) => d.Mode != mode.Types.Mode.Reprog ? Reply(401, 0, b) : ImageBlock(d.App, b) },
            { "/sys/image/3/valid", (d, b) => Content(new CoAPBoolean(true).Block) },
            { "/sys/image/3/size", (d, b) => Content(new CoAPInteger(UfmSize).Block) },
            { "/sys/image/3/data", (d, b) => !d.Unlocked ? Reply(401, 0, b) : ImageBlock(d.Ufm, b) },
            { "/settings/nalp_mode", (d, b) => Content(new nalp_mode { Mode = d.Nalp }) },
            { "/settings/nalp_disable", (d, b) => Content(new CoAPBoolean(d.NalpDisable).Block) },
            { "/settings/adc_hold_time", (d, b) => Content(new CoAPInteger(d.AdcHold).Block) },
            { "/settings/ntc_cfg/nelems", (d, b) => Content(new CoAPInteger(d.NtcN).Block) },
            { "/settings/ntc_cfg/resistances", (d, b) => Content(new CoAPIntegerArray(d.NtcR).Block) },
            { "/settings/ntc_cfg/temps", (d, b) => Content(new CoAPIntegerArray(d.NtcT).Block) },
            { "/data/event_summary", (d, b) => EventSummary(d) },
            { "/data/life_cycle_count", (d, b) => Content(new CoAPUInt64((ulong)d.LifeCycles).Block) },
        };

        /// <summary>
        /// Payload parses may throw, and CoAPRequest turns that into 400. Image data and erase need
        /// Reprog for image 1 and an unlock for image 3, else 401. Resistances and temps are
        /// replaced with new arrays, so readings keep using the previous table until
        /// ntc_cfg/refresh.
        /// </summary>
        private static readonly Dictionary<string, Putter> _puts = new Dictionary<string, Putter>
        {
            { "/sys/mode", (d, b, p) => PutMode(d, mode.Parser.ParseFrom(p).Mode) },
            { "/sys/unlock", (d, b, p) => PutUnlock(d, unlock_code.Parser.ParseFrom(p).Key.ToByteArray()) },
            { "/sys/rtc_time", (d, b, p) => { d.RtcOffset = CoAP.NTPToDateTime(timer.Parser.ParseFrom(p).Timestamp) - DateTime.Now; return 204; } },
            { "/sys/image/1/data", (d, b, p) => d.Mode != mode.Types.Mode.Reprog ? 401 : PutAppBlock(d, b, p) },
            { "/sys/image/1/erase", (d, b, p) => d.Mode != mode.Types.Mode.Reprog ? 401 : EraseApp(d) },
            { "/sys/image/3/data", (d, b, p) => !d.Unlocked ? 401 : PutBlock(d.Ufm, b, p) },
            { "/sys/image/3/erase", (d, b, p) => !d.Unlocked ? 401 : Erase(d.Ufm) },
            { "/settings/nalp_mode", (d, b, p) => { d.Nalp = nalp_mode.Parser.ParseFrom(p).Mode; return 204; } },
            { "/settings/nalp_disable", (d, b, p) => { d.NalpDisable = boolean.Parser.ParseFrom(p).Value; return 204; } },
            { "/settings/adc_hold_time", (d, b, p) => { d.AdcHold = integer.Parser.ParseFrom(p).Value; return 204; } },
            { "/settings/ntc_cfg/nelems", (d, b, p) => { d.NtcN = integer.Parser.ParseFrom(p).Value; return 204; } },
            { "/settings/ntc_cfg/resistances", (d, b, p) => { d.NtcR = integer_array.Parser.ParseFrom(p).Value.ToArray(); return 204; } },
            { "/settings/ntc_cfg/temps", (d, b, p) => { d.NtcT = integer_array.Parser.ParseFrom(p).Value.ToArray(); return 204; } },
            { "/settings/ntc_cfg/refresh", (d, b, p) => ApplyNtc(d) },
            // The CPLD reloads its registers from the UFM; nothing the demo reports depends on them.
            { "/settings/pld_refresh", (d, b, p) => 204 },
        };

        /// <summary>
        /// Runs after the field initialisers, so all three tables already exist. The loop copies i
        /// into ev so each reset lambda captures its own event index; capturing i directly would
        /// see its final value 4. An event reset first counts recurrences up to now, so the
        /// lifetime count keeps them while the current count starts again at zero.
        /// </summary>
        static Dummy()
        {
            for (int i = 0; i < _events.Length; i++)
            {
                int ev = i;
                _app_links.Add("</data/" + _events[ev] + "_events>;if=\"cap_event\"");
                _puts.Add("/data/" + _events[ev] + "_events/reset", (d, b, p) => { UpdateEvents(d); d.EvCount[ev] = 0; return 204; });
            }
            // Each measurement gets a link, a props getter that takes a sample, and a reset
            // putter.
            foreach (string name in _measurements.Keys)
            {
                string m = name;
                _app_links.Add("</data/" + m + ">;if=\"cap_param\"");
                _gets.Add("/data/" + m + "/props", (d, b) => Props(d, m));
                _puts.Add("/data/" + m + "/reset", (d, b, p) => ResetStat(d, m));
            }
        }

        /// <summary>
        /// Handles COAP:REQ:GET d,path,accept / GET:BLOCK d,blk,path, accept / PUT d,path,42,#h.. /
        /// PUT:BLOCK d,blk,path,42, #h... Even a bad request gets a six-field reply.
        /// </summary>
        private static string CoAPRequest(Match m)
        {
            // Group 1 holds the method, group 2 matches only for the BLOCK forms, and group 3 is
            // the comma list.
            bool put = m.Groups[1].Value.ToUpper() == "PUT";
            bool block = m.Groups[2].Success;
            string[] f = m.Groups[3].Value.Split(',').Select(x => x.Trim()).ToArray();
            int idx;
            int blk = 0;
            // Expected fields are GET 3, GET:BLOCK 4, PUT 4 and PUT:BLOCK 5. A wrong count or a
            // non-numeric drive or block gives 400 with block 0.
            if (f.Length != (put ? 4 : 3) + (block ? 1 : 0) || !Int32.TryParse(f[0], out idx) || (block && !Int32.TryParse(f[1], out blk)))
                return Reply(400, 0, 0);
            // An unknown drive index answers 404 but still echoes the parsed block.
            if (idx < 0 || idx >= _drives.Length)
                return Reply(404, 0, blk);

            Drive d = _drives[idx];
            // The path follows the block number in the BLOCK forms; the payload is always the last
            // field.
            string path = f[block ? 2 : 1];
            // In the bootloader a path answers only if it equals a bootloader link or lies below
            // one. For example, /sys/image/1/data passes under </sys/image/1>, while /sys/rtc_time
            // then answers 404.
            bool listed = !InBootloader(d) || _bld_links.Any(l => path == LinkPath(l) || path.StartsWith(LinkPath(l) + "/"));
            Getter get;
            Putter set;
            if (!put)
                return listed && _gets.TryGetValue(path, out get) ? get(d, blk) : Reply(404, 0, blk);
            if (!listed || !_puts.TryGetValue(path, out set))
                return Reply(listed && _gets.ContainsKey(path) ? 405 : 404, 42, blk);
            int rc;
            try
            {
                // A null result from the block conversion is answered 400 without calling the
                // putter.
                byte[] payload = CoAP.SCPIBlockToByteArray(f[f.Length - 1]);
                rc = payload == null ? 400 : set(d, blk, payload);
            }
            catch (Exception e) when (e is InvalidProtocolBufferException || e is FormatException)
            {
                // Malformed protobuf or hex input becomes 400; any other exception propagates to
                // the caller.
                rc = 400;
            }
            return Reply(rc, 42, blk);
        }

        /// <summary>
        /// A reply with no content: more and block size are 0 and the hex block is empty, so
        /// Reply(404, 42, 3) gives "404,42,3,0,0,#h".
        /// </summary>
        private static string Reply(int rc, int format, int blk)
        {
            return String.Format("{0},{1},{2},0,0,#h", rc, format, blk);
        }

        /// <summary>
        /// Single-block 205 reply with format 42, used for every encoded payload here: block 0, no
        /// more blocks, block size 128.
        /// </summary>
        private static string Content(string block)
        {
            return "205,42,0,0," + BlockSize + "," + block;
        }

        private static string Content(IMessage msg)
        {
            return Content(CoAP.ByteArrayToSCPIBlock(msg.ToByteArray()));
        }

        /// <summary>
        /// Plain text uses format 0 but is otherwise shaped like Content.
        /// </summary>
        private static string Text(string s)
        {
            return "205,0,0,0," + BlockSize + "," + CoAP.StringToSCPIBlock(s);
        }

        /// <summary>
        /// Strips the angle brackets and attributes, so &lt;/sys/image/1&gt;;if="image" gives
        /// /sys/image/1.
        /// </summary>
        private static string LinkPath(string link)
        {
            return link.Substring(1, link.IndexOf('>') - 1);
        }

        /// <summary>
        /// Both reprogramming modes count as the bootloader, which limits the resources that
        /// answer.
        /// </summary>
        private static bool InBootloader(Drive d)
        {
            return d.Mode == mode.Types.Mode.Reprog || d.Mode == mode.Types.Mode.ReprogLocked;
        }

        /// <summary>
        /// Each read of the challenge locks the drive until the matching response is written.
        /// </summary>
        private static string NewChallenge(Drive d)
        {
            d.Challenge = new byte[16];
            _rnd.NextBytes(d.Challenge);
            // Reading a challenge relocks the drive, so an earlier unlock ends here.
            d.Unlocked = false;
            return Content(new unlock_code { Key = ByteString.CopyFrom(d.Challenge) });
        }

        /// <summary>
        /// The response must be the challenge XXTEA-encrypted with the shared key. Unlocking a
        /// locked bootloader leaves it in Reprog.
        /// </summary>
        private static int PutUnlock(Drive d, byte[] key)
        {
            byte[] expected = new byte[16];
            // Without an outstanding challenge, or with a key that isn't 16 bytes, the challenge
            // is kept and 403 returned.
            if (d.Challenge == null || key.Length != 16)
                return 403;
            Xxtea.XXTEA.EncryptBytes(d.Challenge, expected, 0, 16, Insight.EncryptionKeys.Default);
            // The challenge is spent on any 16-byte answer, right or wrong, so a retry needs a
            // fresh GET.
            d.Challenge = null;
            if (!expected.SequenceEqual(key))
                return 403;
            d.Unlocked = true;
            if (d.Mode == mode.Types.Mode.ReprogLocked)
                d.Mode = mode.Types.Mode.Reprog;
            return 204;
        }

        /// <summary>
        /// Going to the bootloader needs an unlocked drive; leaving it starts the application only
        /// when image 1 is valid, otherwise the drive stays in Reprog with a bad-CRC boot cause.
        /// Each switch is a software reset.
        /// </summary>
        private static int PutMode(Drive d, mode.Types.Mode target)
        {
            if (target == mode.Types.Mode.Reprog)
            {
                // From the application an unlock is required; inside the bootloader only
                // ReprogLocked refuses and Reprog passes.
                if (InBootloader(d) ? d.Mode == mode.Types.Mode.ReprogLocked : !d.Unlocked)
                    return 401;
                // Already in Reprog: 204 without a reset, so the counters and the unlock stay as
                // they are.
                if (d.Mode != mode.Types.Mode.Reprog)
                    Restart(d, mode.Types.Mode.Reprog, boot_cause.Types.Cause.ProgReq);
                return 204;
            }
            // Only Reprog and Normal are accepted targets.
            if (target != mode.Types.Mode.Normal)
                return 400;
            // Normal while already running the application is a 204 that changes nothing.
            if (!InBootloader(d))
                return 204;
            if (d.AppValid)
                Restart(d, mode.Types.Mode.Normal, boot_cause.Types.Cause.None);
            else
                Restart(d, mode.Types.Mode.Reprog, boot_cause.Types.Cause.BadAppCrc);
            return 204;
        }

        /// <summary>
        /// Every mode switch counts as a software reset: it clears the unlock, restarts up_time and
        /// increments Software.
        /// </summary>
        private static void Restart(Drive d, mode.Types.Mode target, boot_cause.Types.Cause cause)
        {
            d.Mode = target;
            d.Cause = cause;
            d.Unlocked = false;
            d.Booted = DateTime.Now;
            d.Software++;
            d.LastReset = "Software Reset";
        }

        /// <summary>
        /// Image data goes in 128-byte blocks; block k is bytes 128k..128k+127.
        /// </summary>
        private static string ImageBlock(byte[] image, int blk)
        {
            // Only whole blocks inside the image are served; for the 32768-byte application, block
            // 255 is the last and block 256 gives 404.
            if (blk < 0 || (blk + 1) * BlockSize > image.Length)
                return Reply(404, 42, blk);
            byte[] data = new byte[BlockSize];
            Array.Copy(image, blk * BlockSize, data, 0, BlockSize);
            // more is 1 while another whole block follows. Block 254 gives 256×128 = 32768 ≤
            // 32768, so 1; block 255 gives 257×128 = 32896, so 0.
            return String.Format("205,42,{0},{1},{2},{3}", blk, (blk + 2) * BlockSize <= image.Length ? 1 : 0, BlockSize, CoAP.ByteArrayToSCPIBlock(data));
        }

        private static int PutBlock(byte[] image, int blk, byte[] data)
        {
            // Only exact 128-byte writes to an existing block are taken; a short final block is
            // refused with 400.
            if (blk < 0 || (blk + 1) * BlockSize > image.Length || data.Length != BlockSize)
                return 400;
            Array.Copy(data, 0, image, blk * BlockSize, BlockSize);
            return 204;
        }

        /// <summary>
        /// The application is valid again once every block has been written since the erase.
        /// </summary>
        private static int PutAppBlock(Drive d, int blk, byte[] data)
        {
            int rc = PutBlock(d.App, blk, data);
            if (rc == 204)
            {
                d.AppWritten.Add(blk);
                // Valid only once 32768/128 = 256 distinct blocks have been written; blocks
                // written before an erase don't count, because EraseApp clears the set.
                d.AppValid = d.AppWritten.Count == AppSize / BlockSize;
            }
            return rc;
        }

        private static int EraseApp(Drive d)
        {
            // Validity is dropped before the wipe, so leaving the bootloader now keeps the drive
            // in Reprog with BadAppCrc.
            d.AppValid = false;
            d.AppWritten.Clear();
            return Erase(d.App);
        }

        private static int Erase(byte[] image)
        {
            // 0xFF is the erased value, the same fill the UFM starts with.
            for (int i = 0; i < image.Length; i++)
                image[i] = 0xFF;
            return 204;
        }

        private static int ApplyNtc(Drive d)
        {
            // The table is accepted only with at least two points and both arrays at least that
            // long; otherwise LutN 0 makes the thermistors fall back to ohms. Entries beyond NtcN
            // are ignored.
            d.LutN = (d.NtcN >= 2 && d.NtcR.Length >= d.NtcN && d.NtcT.Length >= d.NtcN) ? d.NtcN : 0;
            // The applied table refers to the arrays as they are now; a later PUT assigns new
            // arrays to NtcR and NtcT, so this copy stays until the next refresh.
            d.LutR = d.NtcR;
            d.LutT = d.NtcT;
            return 204;
        }

        /// <summary>
        /// Counts events that recurred since the last look.
        /// </summary>
        private static void UpdateEvents(Drive d)
        {
            DateTime now = DateTime.Now;
            for (int i = 0; i < _events.Length; i++)
            {
                // A period of 0 or less never recurs.
                if (d.EvEvery_s[i] <= 0)
                    continue;
                // Counts whole periods since the mark, and the fraction carries over because the
                // mark advances by exactly n periods. With a 60 s period and 150 s elapsed, n is 2
                // and the mark moves 120 s, leaving 30 s toward the next event.
                uint n = (uint)((now - d.EvMark[i]).TotalSeconds / d.EvEvery_s[i]);
                d.EvCount[i] += n;
                d.EvLifetime[i] += n;
                d.EvMark[i] = d.EvMark[i].AddSeconds(n * d.EvEvery_s[i]);
            }
        }

        private static string EventSummary(Drive d)
        {
            // Counts are brought up to date on every read.
            UpdateEvents(d);
            Func<int, cap_event> ev = i => new cap_event { Count = d.EvCount[i], LifetimeCount = d.EvLifetime[i] };
            return Content(new cap_event_summary { DesatType1 = ev(0), DesatType2 = ev(1), Clamp = ev(2), Undervolt = ev(3) });
        }

        /// <summary>
        /// Takes a new sample: the average follows it with a time constant of eight samples, and the
        /// minimum and maximum keep the extremes since the last reset.
        /// </summary>
        private static string Props(Drive d, string name)
        {
            DateTime now = DateTime.Now;
            Stat s;
            if (!d.Stats.TryGetValue(name, out s))
                d.Stats[name] = s = new Stat();
            // Each read takes a fresh value from the measurement table, rounded to an integer.
            s.Inst = (int)Math.Round(_measurements[name](d));
            s.InstTs = s.AvgTs = now;
            // On the first read, min, max and average start at this sample, so the average update
            // below changes nothing.
            if (!s.Sampled)
                Rebase(s);
            // Exponential average with weight 1/8: from 100, a sample of 108 moves it to 101.
            s.Avg += (s.Inst - s.Avg) / 8;
            if (s.Inst < s.Min)
            {
                s.Min = s.Inst;
                s.MinTs = now;
            }
            if (s.Inst > s.Max)
            {
                s.Max = s.Inst;
                s.MaxTs = now;
            }
            return Content(new cap_param_props
            {
                Inst = s.Inst, InstTs = CoAP.DateTimetoNTP(s.InstTs),
                Avg = (int)Math.Round(s.Avg), AvgTs = CoAP.DateTimetoNTP(s.AvgTs),
                Min = s.Min, MinTs = CoAP.DateTimetoNTP(s.MinTs),
                Max = s.Max, MaxTs = CoAP.DateTimetoNTP(s.MaxTs),
            });
        }

        private static void Rebase(Stat s)
        {
            // Restarts all three statistics at the last sample and its time.
            s.Avg = s.Min = s.Max = s.Inst;
            s.AvgTs = s.MinTs = s.MaxTs = s.InstTs;
            s.Sampled = true;
        }

        private static int ResetStat(Drive d, string name)
        {
            Stat s;
            // Only a sampled measurement has a Stat; an unread one needs nothing, since its first
            // read rebases anyway.
            if (d.Stats.TryGetValue(name, out s))
                Rebase(s);
            return 204;
        }

        private static bool Switching(Drive d)
        {
            // The switching measurements report 0 unless this holds.
            return _pulse_on && _count != "0" && Pulses(d.Port) > 0;
        }

        /// <summary>
        /// A value drifting slowly around v by up to amp, with a little noise.
        /// </summary>
        private static double Wobble(double v, double amp)
        {
            // Seconds since midnight, so the sine below repeats every 60 s.
            double t = (DateTime.Now - DateTime.Today).TotalSeconds;
            // 0.7·amp of slow swing plus up to 0.3·amp of uniform noise keeps the result within v
            // ± amp; Wobble(15000, 40) lies in 14960..15040.
            return v + amp * (0.7 * Math.Sin(t * 2 * Math.PI / 60) + 0.3 * (2 * _rnd.NextDouble() - 1));
        }

        /// <summary>
        /// A 10 kΩ (B 3435) NTC on the power device, warming while the drive switches: reported in
        /// ohms, or in °C×16 through the applied NTC table.
        /// </summary>
        private static double Thermistor(Drive d, double offset_c)
        {
            // The two device thermistors differ by offset_c (0 and 2 °C) and rise with Heat.
            double t_c = Wobble(30 + offset_c + d.Heat, 0.5);
            // B-parameter equation: 10000 Ω at 25 °C (298.15 K), falling as the temperature rises.
            double r = 10000 * Math.Exp(3435 * (1 / (t_c + 273.15) - 1 / 298.15));
            if (d.LutN < 2)
                return r;
            // The table holds ohms×32 against °C×16.
            double r32 = r * 32;
            // Finds the first pair of neighbouring points whose resistances bracket r32 and
            // interpolates the temperature linearly; equal neighbours are skipped to avoid
            // dividing by zero. With points 400000 and 300000 against 320 and 480, an r32 of
            // 320000 gives 320 + 160·0.8 = 448.
            for (int i = 0; i + 1 < d.LutN; i++)
            {
                if ((r32 - d.LutR[i]) * (r32 - d.LutR[i + 1]) <= 0 && d.LutR[i] != d.LutR[i + 1])
                    return d.LutT[i] + (d.LutT[i + 1] - d.LutT[i]) * (r32 - d.LutR[i]) / (d.LutR[i + 1] - d.LutR[i]);
            }
            // Outside the table, the end point nearer in resistance gives the temperature.
            return Math.Abs(r32 - d.LutR[0]) < Math.Abs(r32 - d.LutR[d.LutN - 1]) ? d.LutT[0] : d.LutT[d.LutN - 1];
        }

        private static string ConfigBlock(Drive d)
        {
            Insight.GateDriveConfig cfg;
            // Built once per drive from the configuration for its PLD part number; when none is
            // found, the block is an empty "#h".
            if (d.Config == null)
                d.Config = Insight.GateDriveConfigFactory.GetConfig(d.PldPart, out cfg) ? CoAP.ByteArrayToSCPIBlock(cfg.ToByteArray()) : "#h";
            return d.Config;
        }
    }
}
