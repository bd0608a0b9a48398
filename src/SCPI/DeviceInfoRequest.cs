/*
 * Asks for one port's device information with "API:DEVice:INFo?" and splits the reply into index,
 * port number, HDLC address, IPv6 address and serial number. Any deviation in shape fails the
 * request with null.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class DeviceInfoRequest : Request
    {
        public DeviceInfoRequest(Connection conn, int port_id): base(conn)
        {
            _req = String.Format("API:DEVice:INFo? {0}", port_id);
            _req_st = RequestState.Initialised;
        }

        public DeviceInfoRequest(Connection conn, int port_id, int retries, int tmout_ms) : base(conn, retries, tmout_ms)
        {
            _req = String.Format("API:DEVice:INFo? {0}", port_id);
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                DeviceInfoRequestResult res = new DeviceInfoRequestResult ();
                String []tokens = this._rsp.Split (new char[]{ ',' });

                // Exactly five comma-separated fields are required. Any other count falls through
                // to Failed below.
                if(tokens.Length == 5)
                {
                    // The first two fields must parse as integers. Either one failing ends the
                    // decode at once with Failed.
                    if(Int32.TryParse(tokens[0].Trim(), out int idx))
                    {
                        res.Index = idx;                        
                    }
                    else
                    {
                        _req_st = RequestState.Failed;
                        return null;
                    }

                    if(Int32.TryParse(tokens[1].Trim(), out idx))
                    {
                        res.PortNumber = idx;                        
                    }
                    else
                    {
                        _req_st = RequestState.Failed;
                        return null;
                    }

                    // The HDLC address is kept as trimmed text. The next two fields also have all
                    // double quotes removed, so "\"ab\"" becomes "ab".
                    res.HDLCAddress = tokens[2].Trim();
                    res.IPv6Address = tokens[3].Trim().Replace("\"", "");
                    res.SerialNumber = tokens[4].Trim().Replace("\"", "");

                    _req_st = RequestState.Completed;
                    return res;
                }
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
