/*
 * Builds GET requests for a gate drive's CoAP resources and turns each reply into a typed result.
 * Each class fixes a resource path, sometimes with an image index or name filled in, and an Accept
 * type, and passes them with optional retries and timeout to CoAPGetRequest. Its ExtractFromBlock
 * override then reads the block text gathered in _block, mostly by parsing it as a
 * LanviVel.Protob.Gatedrive protobuf message or wrapping it in a CoAP value type, and maps it onto
 * a RequestResult subclass. GetCoapCapParamsRequest also replaces Decode, showing how a reply line
 * is split into status, block index, more flag and payload, how blocks accumulate, and when
 * extraction runs. Generic bases for time, unsigned 64-bit, integer array and part-number values
 * are reused by subclasses that differ only in their path.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using LanviVel;
using Insight;
using LanviVel.Protob.Gatedrive;
using static LanviVel.CoAP;

namespace SCPI
{
    /// <summary>
    /// Reads /sys/unlock, whose reply is an unlock_code protobuf message; its Key bytes become the
    /// result. PutUnlockCodeRequest writes the same path with the same message type.
    /// </summary>
    public class GetUnlockCodeRequest : CoAPGetRequest
    {
        public GetUnlockCodeRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/unlock", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        /// <summary>
        /// The overload with retries and tmout_ms passes both to the base constructor; the shorter
        /// overload passes neither. Every request class below follows this pattern.
        /// </summary>
        public GetUnlockCodeRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/unlock", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }

        
        protected override RequestResult ExtractFromBlock()
        {
            GetUnlockCodeRequestResult rc = new GetUnlockCodeRequestResult();
            // Converts the accumulated block text to bytes and parses it as unlock_code. A
            // malformed payload makes the protobuf parser throw InvalidProtocolBufferException
            // rather than return null.
            LanviVel.Protob.Gatedrive.unlock_code ul_code = LanviVel.Protob.Gatedrive.unlock_code.Parser.ParseFrom(_block.SCPIBlockToByteArray());

            // The key length is not checked here; the log line below reports however many bytes
            // arrived.
            rc.UnlockCode = ul_code.Key.ToByteArray();
            Console.WriteLine("Got unlock code of " + rc.UnlockCode.Length + " bytes");

            return rc;
        }

    }

    /// <summary>
    /// Asks whether image slot image_idx is valid. The index is formatted into the path, so
    /// image_idx 1 gives /sys/image/1/valid, and the reply is read as a CoAPBoolean.
    /// </summary>
    public class GetImageValidRequest : CoAPGetRequest
    {
        public GetImageValidRequest(Connection conn, int port_id, int image_idx)
            : base(conn, port_id, String.Format("/sys/image/{0}/valid", image_idx), CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetImageValidRequest(Connection conn, int port_id, int image_idx, int retries, int tmout_ms)
            : base(conn, port_id, String.Format("/sys/image/{0}/valid", image_idx), CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }


        protected override RequestResult ExtractFromBlock()
        {
            GetCoapBooleanRequestResult rc = new GetCoapBooleanRequestResult();

            rc.Value = new CoAPBoolean(_block).Value;

            return rc;
        }

    }

    /// <summary>
    /// Reads the size of image slot image_idx as a CoAPInteger, using the same path scheme as
    /// GetImageValidRequest.
    /// </summary>
    public class GetImageSizeRequest : CoAPGetRequest
    {
        public GetImageSizeRequest(Connection conn, int port_id, int image_idx)
            : base(conn, port_id, String.Format("/sys/image/{0}/size", image_idx), CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetImageSizeRequest(Connection conn, int port_id, int image_idx, int retries, int tmout_ms)
            : base(conn, port_id, String.Format("/sys/image/{0}/size", image_idx), CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }


        protected override RequestResult ExtractFromBlock()
        {
            GetCoapIntegerRequestResult rc = new GetCoapIntegerRequestResult();

            rc.Value = new CoAPInteger(_block).Value;

            return rc;
        }

    }

    /// <summary>
    /// Fetches one block of image slot image_idx through the base constructor that takes block_idx.
    /// The block is accepted only if the payload has exactly the length the caller expects.
    /// </summary>
    public class GetImageDataRequest : CoAPGetRequest
    {
        /// <summary>
        /// Exact byte count the caller expects for this block; any other length is treated as a
        /// failed read.
        /// </summary>
        private int expected_block_sz;

        public GetImageDataRequest(Connection conn, int port_id, int image_idx, int block_idx, int expected_sz)
            : base(conn, port_id, block_idx, String.Format("/sys/image/{0}/data", image_idx), CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
            this.expected_block_sz = expected_sz;
        }

        public GetImageDataRequest(Connection conn, int port_id, int image_idx, int block_idx, int expected_sz, int retries, int tmout_ms)
            : base(conn, port_id, block_idx, String.Format("/sys/image/{0}/data", image_idx), CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
            this.expected_block_sz = expected_sz;
        }


        /// <summary>
        /// Returns a result only when the converted byte array is non-null and its length equals
        /// expected_block_sz. For example, with expected_sz 256 a 200-byte payload logs a message
        /// and yields null, as does a null conversion.
        /// </summary>
        protected override RequestResult ExtractFromBlock()
        {
            GetImageDataRequestResult rc = new GetImageDataRequestResult();

            rc.Data = _block.SCPIBlockToByteArray();

            if (rc.Data != null)
            {
                Console.WriteLine("Got data of " + rc.Data.Length + " bytes!");

                if (this.expected_block_sz == rc.Data.Length)
                {
                    return rc;
                }
                else
                {
                    Console.WriteLine("Expected size " + expected_block_sz + "! - failed!");
                }
            }

            return null;
        }

    }


    /// <summary>
    /// Reads /data/event_summary, a cap_event_summary protobuf, and flattens it into a list of
    /// GateDriveEvent entries.
    /// </summary>
    public class GetEvSummaryRequest : CoAPGetRequest
    {
        public GetEvSummaryRequest(Connection conn, int port_id)
            : base(conn, port_id, "/data/event_summary", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetEvSummaryRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/data/event_summary", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }

        protected override RequestResult ExtractFromBlock()
        {
            GetEvSummaryRequestResult rc = new GetEvSummaryRequestResult();
            // The list always holds four events in a fixed order: desat_type1, desat_type2, clamp,
            // undervolt. Each pairs a key and a display label with the current Count and the
            // LifetimeCount.
            rc.Events = new List<GateDriveEvent>();

            LanviVel.Protob.Gatedrive.cap_event_summary ev_summary = LanviVel.Protob.Gatedrive.cap_event_summary.Parser.ParseFrom(_block.SCPIBlockToByteArray());
            GateDriveEvent ev = new GateDriveEvent("desat_type1", "Short Circuit Type 1", ev_summary.DesatType1.Count, ev_summary.DesatType1.LifetimeCount);
            rc.Events.Add(ev);
            ev = new GateDriveEvent("desat_type2", "Short Circuit Type 2", ev_summary.DesatType2.Count, ev_summary.DesatType2.LifetimeCount);
            rc.Events.Add(ev);
            ev = new GateDriveEvent("clamp", "Clamps", ev_summary.Clamp.Count, ev_summary.Clamp.LifetimeCount);
            rc.Events.Add(ev);
            ev = new GateDriveEvent("undervolt", "Power Supply Under-Voltage", ev_summary.Undervolt.Count, ev_summary.Undervolt.LifetimeCount);
            rc.Events.Add(ev);

            return rc;
        }


    }


    /// <summary>
    /// Reads /sys/mode as a mode protobuf and maps it onto the SystemMode enum.
    /// </summary>
    public class GetSystemModeRequest : CoAPGetRequest
    {
        public GetSystemModeRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/mode", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetSystemModeRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/mode", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }


        protected override RequestResult ExtractFromBlock()
        {
            GetSystemModeRequestResult rc = new GetSystemModeRequestResult();
            LanviVel.Protob.Gatedrive.mode mode = LanviVel.Protob.Gatedrive.mode.Parser.ParseFrom(_block.SCPIBlockToByteArray());

            // Only the four modes that PutSystemModeRequest also writes are mapped across. Any
            // other wire value makes the method return null instead of a result.
            switch (mode.Mode)
            {
                case mode.Types.Mode.Normal:
                    rc.Mode = SystemMode.Normal;
                    break;
                case mode.Types.Mode.Reprog:
                    rc.Mode = SystemMode.Reprog;
                    break;
                case mode.Types.Mode.ReprogLocked:
                    rc.Mode = SystemMode.ReprogLocked;
                    break;
                case mode.Types.Mode.Unlocked:
                    rc.Mode = SystemMode.Unlocked;
                    break;
                default:
                    rc = null;
                    break;
            }

            return rc;
        }

    }

    /// <summary>
    /// Reads /settings/nalp_mode. The protobuf enum is converted with the GetCoAPNalpMode
    /// extension, while PutNalpModeRequest converts the other way with GetPBNalpMode.
    /// </summary>
    public class GetNalpModeRequest : CoAPGetRequest
    {
        public GetNalpModeRequest(Connection conn, int port_id)
            : base(conn, port_id, "/settings/nalp_mode", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetNalpModeRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/settings/nalp_mode", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }


        protected override RequestResult ExtractFromBlock()
        {
            GetNalpModeRequestResult rc = new GetNalpModeRequestResult();
            LanviVel.Protob.Gatedrive.nalp_mode mode = LanviVel.Protob.Gatedrive.nalp_mode.Parser.ParseFrom(_block.SCPIBlockToByteArray());

            rc.Mode = mode.Mode.GetCoAPNalpMode();

            return rc;
        }

    }

    /// <summary>
    /// Reads /settings/nalp_disable as a CoAPBoolean.
    /// </summary>
    public class GetNalpDisableRequest : CoAPGetRequest
    {
        public GetNalpDisableRequest(Connection conn, int port_id)
            : base(conn, port_id, "/settings/nalp_disable", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetNalpDisableRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/settings/nalp_disable", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }

        protected override RequestResult ExtractFromBlock()
        {
            GetCoapBooleanRequestResult rc = new GetCoapBooleanRequestResult();

            rc.Value = new CoAPBoolean(_block).Value;

            return rc;
        }

    }

    /// <summary>
    /// Reads /sys/boot_cause as a boot_cause protobuf and maps the cause onto BootCause.
    /// </summary>
    public class GetBootCauseRequest : CoAPGetRequest
    {
        public GetBootCauseRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/boot_cause", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetBootCauseRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/boot_cause", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }


        protected override RequestResult ExtractFromBlock()
        {
            GetBootCauseRequestResult rc = new GetBootCauseRequestResult();
            LanviVel.Protob.Gatedrive.boot_cause cause = LanviVel.Protob.Gatedrive.boot_cause.Parser.ParseFrom(_block.SCPIBlockToByteArray());

            // Eight known causes map one to one; any other value becomes BootCause.Unknown.
            switch (cause.Cause)
            {
                case boot_cause.Types.Cause.ProgReq:
                    rc.Cause = BootCause.ProgrammingRequest;
                    break;
                case boot_cause.Types.Cause.BadAppCrc:
                    rc.Cause = BootCause.BadApplicationCRC;
                    break;
                case boot_cause.Types.Cause.RepeatResets:
                    rc.Cause = BootCause.RepeatedResets;
                    break;
                case boot_cause.Types.Cause.None:
                    rc.Cause = BootCause.None;
                    break;
                case boot_cause.Types.Cause.Forced:
                    rc.Cause = BootCause.BootloaderForced;
                    break;
                case boot_cause.Types.Cause.CprSucceeded:
                    rc.Cause = BootCause.CPRSucceeded;
                    break;
                case boot_cause.Types.Cause.CprRejected:
                    rc.Cause = BootCause.CPRRejected;
                    break;
                case boot_cause.Types.Cause.CprFailed:
                    rc.Cause = BootCause.CPRFailed;
                    break;
                default:
                    rc.Cause = BootCause.Unknown;
                    break;
            }

            // RawValue keeps the wire number in every case, so a cause mapped to Unknown can still
            // be told apart by its numeric value.
            rc.RawValue = (int)cause.Cause;

            return rc;
        }

    }

    /// <summary>
    /// Reads /sys/rtc_time through the shared time decoding in GetCoapTimeRequest.
    /// </summary>
    public class GetRTCRequest : GetCoapTimeRequest
    {
        public GetRTCRequest(Connection conn, int port_id)
            : base(conn, "/sys/rtc_time", port_id)
        {
        }

        public GetRTCRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, "/sys/rtc_time", port_id, retries, tmout_ms)
        {
        }
    }

    /// <summary>
    /// Reads /sys/up_time the same way, so uptime also comes back as a DateTime produced by
    /// NTPToDateTime.
    /// </summary>
    public class GetUptimeRequest : GetCoapTimeRequest
    {
        public GetUptimeRequest(Connection conn, int port_id)
            : base(conn, "/sys/up_time", port_id)
        {
        }

        public GetUptimeRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, "/sys/up_time", port_id, retries, tmout_ms)
        {
        }
    }


    /// <summary>
    /// Shared base for time resources: the caller supplies the path and the reply is a timer
    /// protobuf. Its constructors take name before port_id, the reverse of the other request
    /// constructors in this file, so callers must pass the arguments in that order.
    /// </summary>
    public class GetCoapTimeRequest : CoAPGetRequest
    {
        public GetCoapTimeRequest(Connection conn, string name, int port_id)
            : base(conn, port_id, name, CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetCoapTimeRequest(Connection conn, string name, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, name, CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }

        protected override RequestResult ExtractFromBlock()
        {
            GetTimeRequestResult rc = new GetTimeRequestResult();
            timer t = timer.Parser.ParseFrom(_block.SCPIBlockToByteArray());
            // The timer's Timestamp is converted with the NTPToDateTime extension; PutTimeRequest
            // encodes in the opposite direction with DateTimetoNTP.
            rc.Time = t.Timestamp.NTPToDateTime();

            return rc;
        }
    }


    /// <summary>
    /// Reads /data/{name}/props and builds CoAPCapParams labelled with name. It replaces the base
    /// Decode so that it can handle multi-block replies and treat a 500 reply as an empty result.
    /// </summary>
    public class GetCoapCapParamsRequest : CoAPGetRequest
    {
        /// <summary>
        /// Kept so that both ExtractFromBlock and GetEmptyResult can label the parameters with the
        /// resource name.
        /// </summary>
        private string _name;

        public GetCoapCapParamsRequest(Connection conn, string name, int port_id)
            : base(conn, port_id, String.Concat("/data/", name, "/props"), CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
            _name = name;
        }

        public GetCoapCapParamsRequest(Connection conn, string name, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, String.Concat("/data/", name, "/props"), CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
            _name = name;
        }

        /// <summary>
        /// Expects six comma-separated fields. Field 0 is the status code, field 2 the block index,
        /// field 3 the more flag (1 means more blocks follow) and field 5 the payload; fields 1 and
        /// 4 are not read. The outcome is left in _req_st as Completed, NeedNextBlock or one of the
        /// failure states.
        /// </summary>
        protected override RequestResult Decode()
        {
            int rc = -1;

            if (_rsp != null)
            {
                string[] rsp_fields = _rsp.Split(',');
                // Any other field count is logged and falls through with rc still -1, which gives
                // Failed. Int32.Parse throws on a non-numeric code, index or flag, and that
                // exception is not caught here.
                if (rsp_fields.Length == 6)
                {
                    rc = Int32.Parse(rsp_fields[0].Trim());

                    bool more_flag = Int32.Parse(rsp_fields[3].Trim()) == 1;
                    // The block index is recorded from every six-field reply, before the status
                    // code is checked.
                    _block_idx = Int32.Parse(rsp_fields[2].Trim());

                    // 205 is the CoAP 2.05 Content success code.
                    if (rc == 205)
                    {
                        try
                        {
                            // The payload field loses its first two characters and the rest is
                            // appended, so payloads from successive blocks build up in _block. For
                            // example, the reply '205,a,0,1,b,#h0A0B' appends 0A0B, records block
                            // 0 and, because its more flag is 1, leads to NeedNextBlock.
                            _block += rsp_fields[5].Trim().Remove(0, 2);

                            // Extraction runs once no more blocks follow, or at once when
                            // _explicit_block_req is set. A null from ExtractFromBlock marks the
                            // request Failed.
                            if (_explicit_block_req || !more_flag)
                            {
                                RequestResult res = ExtractFromBlock();
                                _req_st = (res == null) ? Request.RequestState.Failed : Request.RequestState.Completed;
                                return res;
                            }
                            else
                            {
                                // This method leaves the partial _block untouched, so the next
                                // reply appends to it.
                                _req_st = Request.RequestState.NeedNextBlock;
                                return null;
                            }

                        }
                        catch (Google.Protobuf.InvalidProtocolBufferException e)
                        {
                            // A parse error is only logged. Control then reaches the end with rc
                            // 205, so the request is marked Failed.
                            Console.WriteLine("Error whilst decoding..: " + e);
                        }

                    }
                    else if (rc == 500)
                    {
                        // A 500 reply counts as success: the result carries CoAPCapParams built
                        // with a null block, and the state is Completed.
                        GetCoapCapParamsRequestResult emp_rsl = (GetCoapCapParamsRequestResult)GetEmptyResult();
                        _req_st = Request.RequestState.Completed;
                        return emp_rsl;
                    }
                    else
                    {
                        Console.WriteLine("GET request returned " + rc);
                    }
                }
                else
                {
                    Console.WriteLine("GET request returned incorrect number of responses\nRequest: \"" + _req + "\"\nResponse: \"" + _rsp + "\"\n");
                }
            }


            // 404 (Not Found) and 406 (Not Acceptable) are reported as Failed_NoRetry. Every other
            // outcome, including rc = -1 from an unreadable reply, is reported as Failed.
            _req_st = (rc == 404 || rc == 406) ? Request.RequestState.Failed_NoRetry : Request.RequestState.Failed;
            return null;
        }

        /// <summary>
        /// Hands the whole accumulated block text to CoAPCapParams together with the resource name.
        /// </summary>
        protected override RequestResult ExtractFromBlock()
        {
            GetCoapCapParamsRequestResult rc = new GetCoapCapParamsRequestResult();
            rc.Params = new CoAPCapParams(_name, _block);

            return rc;
        }


        /// <summary>
        /// Builds the result used for a 500 reply, which has no block data.
        /// </summary>
        private RequestResult GetEmptyResult()
        {
            GetCoapCapParamsRequestResult rc = new GetCoapCapParamsRequestResult();
            rc.Params = new CoAPCapParams(_name, null);
            return rc;
        }

    }

    /// <summary>
    /// Generic GET for any resource that holds an unsigned 64-bit value, read through CoAPUInt64.
    /// </summary>
    public class GetCoapUinteger64Request : CoAPGetRequest
    {
        public GetCoapUinteger64Request(Connection conn, int port_id, string resource)
            : base(conn, port_id, resource, CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetCoapUinteger64Request(Connection conn, int port_id, string resource, int retries, int tmout_ms)
            : base(conn, port_id, resource, CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }


        protected override RequestResult ExtractFromBlock()
        {
            GetCoapUinteger64RequestResult rc = new GetCoapUinteger64RequestResult();

            rc.Value = new CoAPUInt64(_block).Value;

            return rc;
        }

    }

    /// <summary>
    /// Reads /data/life_cycle_count as an unsigned 64-bit count.
    /// </summary>
    public class GetLifeCycleCountRequest : GetCoapUinteger64Request
    {

        public GetLifeCycleCountRequest(Connection conn, int port_id)
            : base(conn, port_id, "/data/life_cycle_count")
        {
        }

        public GetLifeCycleCountRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/data/life_cycle_count", retries, tmout_ms)
        {
        }
    }



    /// <summary>
    /// Base for text identifiers: it asks for Accept.Plain rather than octet-stream and reads the
    /// block as a string. The subclasses below differ only in their resource path.
    /// </summary>
    public abstract class DevicePartNumberRequest : CoAPGetRequest
    {
        public DevicePartNumberRequest(Connection conn, int port_id, string resource)
            : base(conn, port_id, resource, CoAPGetRequest.Accept.Plain)
        {
        }

        public DevicePartNumberRequest(Connection conn, int port_id, string resource, int retries, int tmout_ms)
            : base(conn, port_id, resource, CoAPGetRequest.Accept.Plain, retries, tmout_ms)
        {
        }

        protected override RequestResult ExtractFromBlock()
        {
            DevicePartNumberRequestResult rc = new DevicePartNumberRequestResult();
            // The string is cut to at most 16 characters. For example, a 20-character reply keeps
            // its first 16, and shorter replies pass unchanged.
            string pn = _block.SCPIBlockToString();
            if (pn.Length > 16)
                pn = pn.Substring(0, 16);

            rc.PartNumber = pn;

            return rc;
        }

    }

    public class DeviceAppPartNumberRequest : DevicePartNumberRequest
    {

        public DeviceAppPartNumberRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/app_part_number")
        {
        }

        public DeviceAppPartNumberRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/app_part_number", retries, tmout_ms)
        {
        }
    }

    public class DeviceBldPartNumberRequest : DevicePartNumberRequest
    {

        public DeviceBldPartNumberRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/bld_part_number")
        {
        }

        public DeviceBldPartNumberRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/bld_part_number", retries, tmout_ms)
        {
        }
    }

    public class DevicePldPartNumberRequest : DevicePartNumberRequest
    {

        public DevicePldPartNumberRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/pld_part_number")
        {
        }

        public DevicePldPartNumberRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/pld_part_number", retries, tmout_ms)
        {
        }
    }
    /// <summary>
    /// Reads /sys/platform as text, also capped at 16 characters.
    /// </summary>
    public class DeviceProductCodeRequest : DevicePartNumberRequest
    {

        public DeviceProductCodeRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/platform")
        {
        }

        public DeviceProductCodeRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/platform", retries, tmout_ms)
        {
        }
    }

    /// <summary>
    /// Reads /sys/product_code through the same text path and 16-character cap.
    /// </summary>
    public class DeviceLegacyProductCodeRequest : DevicePartNumberRequest
    {

        public DeviceLegacyProductCodeRequest(Connection conn, int port_id)
            : base(conn, port_id, "/sys/product_code")
        {
        }

        public DeviceLegacyProductCodeRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/product_code", retries, tmout_ms)
        {
        }
    }
    /// <summary>
    /// Reads /settings/adc_hold_time as a CoAPInteger.
    /// </summary>
    public class GetAdcHoldOffRequest : CoAPGetRequest
    {
        public GetAdcHoldOffRequest(Connection conn, int port_id)
            : base(conn, port_id, "/settings/adc_hold_time", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetAdcHoldOffRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/settings/adc_hold_time", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }

        protected override RequestResult ExtractFromBlock()
        {
            GetCoapIntegerRequestResult rc = new GetCoapIntegerRequestResult();

            rc.Value = new CoAPInteger(_block).Value;

            return rc;
        }

    }

    /// <summary>
    /// Reads /settings/ntc_cfg/nelems as a CoAPInteger; the two array requests below read lists
    /// under the same ntc_cfg path.
    /// </summary>
    public class GetNTCLUTNElemsRequest : CoAPGetRequest
    {
        public GetNTCLUTNElemsRequest(Connection conn, int port_id)
            : base(conn, port_id, "/settings/ntc_cfg/nelems", CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetNTCLUTNElemsRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/settings/ntc_cfg/nelems", CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }

        protected override RequestResult ExtractFromBlock()
        {
            GetCoapIntegerRequestResult rc = new GetCoapIntegerRequestResult();

            rc.Value = new CoAPInteger(_block).Value;

            return rc;
        }

    }




    /// <summary>
    /// Generic GET for a resource that holds a list of integers, unpacked by CoAPIntegerArray into
    /// Values.
    /// </summary>
    public class GetCoapIntegerArrayRequest : CoAPGetRequest
    {
        public GetCoapIntegerArrayRequest(Connection conn, int port_id, string resource)
            : base(conn, port_id, resource, CoAPGetRequest.Accept.ApplicationOctetSteam)
        {
        }

        public GetCoapIntegerArrayRequest(Connection conn, int port_id, string resource, int retries, int tmout_ms)
            : base(conn, port_id, resource, CoAPGetRequest.Accept.ApplicationOctetSteam, retries, tmout_ms)
        {
        }

        protected override RequestResult ExtractFromBlock()
        {
            GetCoapIntegerArrayRequestResult rc = new GetCoapIntegerArrayRequestResult();

            rc.Values = new CoAPIntegerArray(_block).Values;

            return rc;
        }

    }

    /// <summary>
    /// Reads /settings/ntc_cfg/resistances as an integer array.
    /// </summary>
    public class GetNTCLUTNResistancesRequest : GetCoapIntegerArrayRequest
    {
        public GetNTCLUTNResistancesRequest(Connection conn, int port_id)
            : base(conn, port_id, "/settings/ntc_cfg/resistances")
        {
        }

        public GetNTCLUTNResistancesRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/settings/ntc_cfg/resistances", retries, tmout_ms)
        {
        }
    }

    /// <summary>
    /// Reads /settings/ntc_cfg/temps as an integer array.
    /// </summary>
    public class GetNTCLUTNTempsRequest : GetCoapIntegerArrayRequest
    {
        public GetNTCLUTNTempsRequest(Connection conn, int port_id)
            : base(conn, port_id, "/settings/ntc_cfg/temps")
        {
        }

        public GetNTCLUTNTempsRequest(Connection conn, int port_id, int retries, int tmout_ms)
            : base(conn, port_id, "/settings/ntc_cfg/temps", retries, tmout_ms)
        {
        }
    }



}
