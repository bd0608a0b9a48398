/*
 * Builds CoAP PUT requests for a gate drive as COAP:REQ:PUT command strings and reads back the
 * status code. CoAPPutRequest formats each command from the port, the resource, a fixed
 * octet-stream content type and a hex block, and its Decode turns the reply into a
 * PutCoAPRequestResult. Subclasses that send a value serialize it as a LanviVel.Protob.Gatedrive
 * protobuf message into an exact-size buffer, then hex-encode it behind a '#h' prefix; subclasses
 * with nothing to send pass a null block. The mode setters read a per-port LegacyProtoBuf flag
 * from Insight.PIAdapter, so their port_id must be a valid index into GateDrives.
 */
using System;
using System.Linq;
using LanviVel;
using LanviVel.Protob.Gatedrive;

namespace SCPI
{
    /// <summary>
    /// Base for all PUT requests. Each constructor stores the finished command in _req and sets the
    /// state to Initialised.
    /// </summary>
    public abstract class CoAPPutRequest : Request
    {

        /// <summary>
        /// Values follow the CoAP Content-Format numbers. Members without an explicit value take
        /// the next number, so ApplicationXML is 41 and ApplicationOctetSteam is 42.
        /// </summary>
        public enum ContentType
        {
            Plain,
            ApplicationLink = 40,
            ApplicationXML,
            ApplicationOctetSteam,
            ApplicationExi = 47,
            ApplicationJSON = 50,
        }



        public CoAPPutRequest(Connection conn, int port_id, string resource, string block)
            : base(conn, 2000)
        {
            // The content type is always ApplicationOctetSteam (42), whatever the payload. For
            // example, port 3 and /sys/unlock give 'COAP:REQ:PUT 3,/sys/unlock,42,' followed by
            // the block. A null block is sent as the bare '#h' with no hex digits.
            _req = String.Format("COAP:REQ:PUT {0},{1},{2},{3}", port_id, resource, (int)ContentType.ApplicationOctetSteam, block == null ? "#h" : block);
            _req_st = RequestState.Initialised;
        }

        public CoAPPutRequest(Connection conn, int port_id, string resource, string block, int retries, int tmout_ms)
            : base(conn, retries, tmout_ms)
        {
            _req = String.Format("COAP:REQ:PUT {0},{1},{2},{3}", port_id, resource, (int)ContentType.ApplicationOctetSteam, block == null ? "#h" : block);
            _req_st = RequestState.Initialised;
        }

        public CoAPPutRequest(Connection conn, int port_id, int block_idx, string resource, string block)
            : base(conn, 2000)
        {
            // The block-index overloads use the COAP:REQ:PUT:BLOCK command and place block_idx
            // right after the port.
            _req = String.Format("COAP:REQ:PUT:BLOCK {0},{1},{2},{3}, {4}", port_id, block_idx, resource, (int)ContentType.ApplicationOctetSteam, block == null ? "#h" : block);
            _req_st = RequestState.Initialised;
        }

        public CoAPPutRequest(Connection conn, int port_id, int block_idx, string resource, string block, int retries, int tmout_ms)
            : base(conn, retries, tmout_ms)
        {
            _req = String.Format("COAP:REQ:PUT:BLOCK {0},{1},{2},{3}, {4}", port_id, block_idx, resource, (int)ContentType.ApplicationOctetSteam, block == null ? "#h" : block);
            _req_st = RequestState.Initialised;
        }

        /// <summary>
        /// Success needs exactly six comma-separated fields. Any such reply is Completed, and its
        /// status code, which may itself be an error such as 404, is passed on in ReturnCode rather
        /// than changing the state.
        /// </summary>
        protected override RequestResult Decode()
        {
            int rc = -1;

            if (_rsp != null)
            {
                string[] rsp_fields = _rsp.Split(',');
                // rc is read early with TryParse so that a short reply can still be classified. If
                // the first field is not a number, TryParse sets rc to 0, which ends as Failed; a
                // two-field reply starting with 404 becomes Failed_NoRetry.
                Int32.TryParse(rsp_fields[0].Trim(), out rc);
                if (rsp_fields.Length == 6)
                {
                    PutCoAPRequestResult res = new PutCoAPRequestResult();
                    // With six fields the code is parsed again with Int32.Parse, which throws if
                    // it is not numeric.
                    res.ReturnCode = Int32.Parse(rsp_fields[0].Trim());
                    _req_st = RequestState.Completed;
                    return res;
                }
                else
                {
                    System.Console.WriteLine("GET request returned incorrect number of responses\nRequest: \"" + _req + "\"\nResponse: \"" + _rsp + "\"\n");
                }
            }

            // A null reply leaves rc at -1, which gives Failed.
            _req_st = (rc == 404 || rc == 406) ? Request.RequestState.Failed_NoRetry : Request.RequestState.Failed;
            return null;
        }
    }




    /// <summary>
    /// Writes /sys/unlock with the key wrapped in an unlock_code protobuf.
    /// </summary>
    public class PutUnlockCodeRequest : CoAPPutRequest
    {
        public PutUnlockCodeRequest(Connection conn, int port_id, byte[] unlock_code)
            : base(conn, port_id, "/sys/unlock", ToSCPIBlockString(unlock_code))
        {
        }

        public PutUnlockCodeRequest(Connection conn, int port_id, byte[] unlock_code, int retries, int tmout_ms)
            : base(conn, port_id, "/sys/unlock", ToSCPIBlockString(unlock_code), retries, tmout_ms)
        {
        }

        /// <summary>
        /// Copies exactly the first 16 bytes of the input into Key. A longer array is cut to 16
        /// bytes, and a shorter one makes ByteString.CopyFrom throw.
        /// </summary>
        static byte[] ToProtoBuffers(byte[] bytes)
        {
            // setup my data
            LanviVel.Protob.Gatedrive.unlock_code ul_code = new LanviVel.Protob.Gatedrive.unlock_code { Key = Google.Protobuf.ByteString.CopyFrom(bytes, 0, 16) };

            // The buffer is sized by CalculateSize so that WriteTo fills it completely with the
            // encoded message.
            byte[] outBytes = new byte[ul_code.CalculateSize()];

            // create our encoding stream and write it out
            Google.Protobuf.CodedOutputStream cos = new Google.Protobuf.CodedOutputStream(outBytes);
            ul_code.WriteTo(cos);

            return outBytes;
        }

        /// <summary>
        /// Hex-encodes the message as '#h' plus two uppercase digits per byte; bytes 0x0A and 0xFF
        /// give '#h0AFF'.
        /// </summary>
        static string ToSCPIBlockString(byte[] bytes)
        {
            string rc = "#h";
            foreach (byte by in ToProtoBuffers(bytes))
            {
                rc += by.ToString("X2");
            }

            return rc;
        }

    }


    /// <summary>
    /// Sets the device clock by writing /sys/rtc_time.
    /// </summary>
    public class PutRTCRequest : PutTimeRequest
    {
        public PutRTCRequest(Connection conn, int port_id, DateTime time)
            : base(conn, port_id, "/sys/rtc_time", time)
        {
        }
    }

    /// <summary>
    /// Base for writing a time value: the caller picks the path, and the DateTime is encoded as a
    /// timer protobuf through DateTimetoNTP. Its constructor takes port_id before name, the reverse
    /// of GetCoapTimeRequest.
    /// </summary>
    public class PutTimeRequest : CoAPPutRequest
    {
        public PutTimeRequest(Connection conn, int port_id, string name, DateTime time)
            : base(conn, port_id, name, ToSCPIBlockString(time))
        {
        }

        static byte[] ToProtoBuffers(DateTime time)
        {
            // setup my data
            timer t = new timer { Timestamp = time.DateTimetoNTP() };

            byte[] outBytes = new byte[t.CalculateSize()];

            // create our encoding stream and write it out
            Google.Protobuf.CodedOutputStream cos = new Google.Protobuf.CodedOutputStream(outBytes);
            t.WriteTo(cos);

            return outBytes;

        }

        /// <summary>
        /// Uses the same '#h' hex encoding as PutUnlockCodeRequest.
        /// </summary>
        static string ToSCPIBlockString(DateTime time)
        {
            string rc = "#h";
            foreach (byte by in ToProtoBuffers(time))
            {
                rc += by.ToString("X2");
            }

            return rc;
        }

    }

    /// <summary>
    /// Writes /sys/mode. port_id is used both in the command and to look up the gate drive's
    /// LegacyProtoBuf flag.
    /// </summary>
    public class PutSystemModeRequest : CoAPPutRequest
    {
        public PutSystemModeRequest(Connection conn, int port_id, LanviVel.CoAP.SystemMode new_mode)
            : base(conn, port_id, "/sys/mode", ToSCPIBlockString(new_mode, port_id))
        {
        }

        /// <summary>
        /// port_id must be a valid index into GateDrives, since the lookup runs while the
        /// constructor builds the command. SerializeDefaultValues is set before CalculateSize, so
        /// the size and the written bytes come from the same setting.
        /// </summary>
        static byte[] ToProtoBuffers(LanviVel.CoAP.SystemMode new_mode, int port_id)
        {
            // setup my data
            LanviVel.Protob.Gatedrive.mode mode = new LanviVel.Protob.Gatedrive.mode { SerializeDefaultValues = Insight.PIAdapter.Instance.GateDrives[port_id].LegacyProtoBuf };
            byte[] outBytes;

            // Only the four modes that GetSystemModeRequest also reads are mapped. Any other
            // SystemMode leaves mode.Mode at its default value.
            switch (new_mode)
            {
                case LanviVel.CoAP.SystemMode.Normal:
                    mode.Mode = LanviVel.Protob.Gatedrive.mode.Types.Mode.Normal;
                    break;
                case LanviVel.CoAP.SystemMode.Reprog:
                    mode.Mode = LanviVel.Protob.Gatedrive.mode.Types.Mode.Reprog;
                    break;
                case LanviVel.CoAP.SystemMode.ReprogLocked:
                    mode.Mode = LanviVel.Protob.Gatedrive.mode.Types.Mode.ReprogLocked;
                    break;
                case LanviVel.CoAP.SystemMode.Unlocked:
                    mode.Mode = LanviVel.Protob.Gatedrive.mode.Types.Mode.Unlocked;
                    break;
            }

            // The buffer is sized after Mode is set, because the encoded length depends on it.
            outBytes = new byte[mode.CalculateSize()];

            // create our encoding stream and write it out
            Google.Protobuf.CodedOutputStream cos = new Google.Protobuf.CodedOutputStream(outBytes);
            mode.WriteTo(cos);

            return outBytes;
        }

        static string ToSCPIBlockString(LanviVel.CoAP.SystemMode new_mode, int port_id)
        {
            string rc = "#h";
            foreach (byte by in ToProtoBuffers(new_mode, port_id))
            {
                rc += by.ToString("X2");
            }

            return rc;
        }

    }

    /// <summary>
    /// Writes an empty block to /data/{event_name}_events/reset; for example, 'clamp' gives
    /// /data/clamp_events/reset.
    /// </summary>
    public class ResetEventRequest : CoAPPutRequest
    {
        public ResetEventRequest(Connection conn, int port_id, string event_name)
            : base(conn, port_id, String.Concat("/data/", event_name, "_events/reset"), null)
        {
        }
    }

    /// <summary>
    /// Writes an empty block to /data/{param_name}/reset, the same /data/{name} prefix that
    /// GetCoapCapParamsRequest reads props from.
    /// </summary>
    public class ResetCapParamRequest : CoAPPutRequest
    {
        public ResetCapParamRequest(Connection conn, int port_id, string param_name)
            : base(conn, port_id, String.Concat("/data/", param_name, "/reset"), null)
        {
        }
    }

    /// <summary>
    /// Writes /settings/nalp_mode. The mode is converted with GetPBNalpMode, and the same per-port
    /// LegacyProtoBuf setting as PutSystemModeRequest is applied.
    /// </summary>
    public class PutNalpModeRequest : CoAPPutRequest
    {
        public PutNalpModeRequest(Connection conn, int port_id, LanviVel.CoAP.NalpMode new_mode)
            : base(conn, port_id, "/settings/nalp_mode", ToSCPIBlockString(new_mode, port_id))
        {
        }

        static byte[] ToProtoBuffers(LanviVel.CoAP.NalpMode new_mode, int port_id)
        {
            // setup my data
            var npm = new LanviVel.Protob.Gatedrive.nalp_mode();
            npm.SerializeDefaultValues = Insight.PIAdapter.Instance.GateDrives[port_id].LegacyProtoBuf;
            npm.Mode = new_mode.GetPBNalpMode();
            byte[] outBytes = new byte[npm.CalculateSize()];

            // create our encoding stream and write it out
            Google.Protobuf.CodedOutputStream cos = new Google.Protobuf.CodedOutputStream(outBytes);
            npm.WriteTo(cos);

            return outBytes;
        }

        static string ToSCPIBlockString(LanviVel.CoAP.NalpMode new_mode, int port_id)
        {
            string rc = "#h";
            foreach (byte by in ToProtoBuffers(new_mode, port_id))
            {
                rc += by.ToString("X2");
            }

            return rc;
        }

    }

    /// <summary>
    /// Writes an empty block to /sys/image/{image_idx}/erase; the longer overload passes retries
    /// and tmout_ms to the base.
    /// </summary>
    public class EraseImageRequest : CoAPPutRequest
    {
        public EraseImageRequest(Connection conn, int port_id, int image_idx)
            : base(conn, port_id, String.Format("/sys/image/{0}/erase", image_idx), null)
        {
        }

        public EraseImageRequest(Connection conn, int port_id, int image_idx, int retries, int tmout_ms)
            : base(conn, port_id, String.Format("/sys/image/{0}/erase", image_idx), null, retries, tmout_ms)
        {
        }
    }

    /// <summary>
    /// Writes an empty block to /settings/pld_refresh.
    /// </summary>
    public class PLDRefreshRequest : CoAPPutRequest
    {
        public PLDRefreshRequest(Connection conn, int port_id)
            : base(conn, port_id, String.Format("/settings/pld_refresh"), null)
        {
        }
    }
}
