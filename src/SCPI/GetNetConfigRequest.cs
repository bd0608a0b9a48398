/*
 * Holds three network requests. GetNetConfigRequest and GetNetStatusRequest each parse a
 * comma-separated reply into gateway, IP address and netmask values. SetNetConfigRequest sends
 * either a DHCP command or a static-address command, then uses the base class's polled path. In
 * both get requests, a wrong field count or an unparsable address logs a message and sets Failed.
 */
using System;
using System.Net;
using LanviVel;

namespace SCPI
{
    public class GetNetConfigRequest : Request
    {
        public GetNetConfigRequest(Connection conn): base(conn, 5000)
        {
            _req = "PIA:NET:CONFIG?";
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (_rsp != null)
            {

                String[] tokens = this._rsp.Split(new char[] { ',' });

                // The configuration reply must have eight fields. Only fields 1, 3, 5 and 7 are
                // read.
                if(tokens.Length != 8)
                {
                    Console.WriteLine("Unexpected response count: " + tokens.Length.ToString());

                }
                else
                {
                    GetNetConfigRequestResult res = new GetNetConfigRequestResult();

                    // Gateway, IP address and netmask come from fields 1, 3 and 5, in that order,
                    // with quotes removed. All three must parse, and the && stops at the first one
                    // that does not.
                    if (System.Net.IPAddress.TryParse(tokens[1].Replace("\"", ""), out res.gw) &&
                        System.Net.IPAddress.TryParse(tokens[3].Replace("\"", ""), out res.ipaddr) &&
                        System.Net.IPAddress.TryParse(tokens[5].Replace("\"", ""), out res.netmask))
                    {
                        // DHCP is true only when field 7, after trimming, equals this quoted
                        // bootargs string exactly, quotes included. Any other text means false.
                        res.DHCP = ("\"setenv bootargs ${bootargs} ip=:::::eth0:dhcp::\"" == tokens[7].Trim());

                        _req_st = RequestState.Completed;
                        return res;
                    }
                    else
                    {
                        Console.WriteLine("failed response count: " + tokens.Length.ToString());
                    }
                }
            }

            _req_st = RequestState.Failed;
            return null;
        }
    }
    public class GetNetStatusRequest : Request
    {
        public GetNetStatusRequest(Connection conn) : base(conn, 5000)
        {
            _req = "PIA:NET:STATUS?"; 
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (_rsp != null)
            {

                String[] tokens = this._rsp.Split(new char[] { ',' });

                // The status reply must have six fields. IP address, netmask and gateway come from
                // fields 1, 3 and 5. Only field 5 is trimmed, since it is the last field and may
                // carry trailing whitespace.
                if (tokens.Length != 6)
                {
                    Console.WriteLine("Unexpected response count: " + tokens.Length.ToString());

                }
                else
                {
                    GetNetStatusRequestResult res = new GetNetStatusRequestResult();

                    if (System.Net.IPAddress.TryParse(tokens[1].Replace("\"", ""), out res.ipaddr) &&
                        System.Net.IPAddress.TryParse(tokens[3].Replace("\"", ""), out res.netmask) &&
                        System.Net.IPAddress.TryParse(tokens[5].Trim().Replace("\"", ""), out res.gw))                       

                    {
                            _req_st = RequestState.Completed;
                            return res;
                    }
                    else
                    {
                        Console.WriteLine("failed response count: " + tokens.Length.ToString() + " rsp:\"" + tokens[5] + "\"");
                    }
                }
            }

            _req_st = RequestState.Failed;
            return null;
        }
    }

    public class SetNetConfigRequest : Request
    {
        public SetNetConfigRequest(Connection conn) : base(conn)
        {
            // With no addresses given, the request sends the bare DHCP command.
            _req = "PIA:NET:DHCP";
            _req_st = RequestState.Initialised;
        }

        public SetNetConfigRequest(Connection conn, IPAddress ipaddr, IPAddress netmask, IPAddress gw): base(conn)
        {
            _req = String.Format("PIA:NET:STATIC {0}, {1}, {2}", ipaddr.ToString(), netmask.ToString(), gw.ToString());

            _req_st = RequestState.Initialised;
         }

        public override RequestResult Do()
        {
            // Both forms run through DoPolledRequest with 10000.
            return DoPolledRequest(10000);
        }
    }
}
