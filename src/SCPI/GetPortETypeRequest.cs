/*
 * Reads and sets a port's endpoint type, client or server, through "API:PORT<n>:ETYPE". The get
 * request matches words in the reply. The set request maps the enum back to the same words and
 * runs the base class's polled path.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class GetPortETypeRequest : Request
    {
        public GetPortETypeRequest(Connection conn, int port_id): base(conn, false)
        {
            _req = String.Format("API:PORT{0}:ETYPE?", port_id);
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPortETypeRequestResult res = new GetPortETypeRequestResult ();

                // Substring match, with "CLIENT" tested first. A reply with neither word fails.
                if (this._rsp.Contains ("CLIENT")) {
                    res.EType = Insight.Port.EndpointType.Client;
                } else if (this._rsp.Contains ("SERVER")) {
                    res.EType = Insight.Port.EndpointType.Server;
                } else {
                    // Unknown
                    _req_st = RequestState.Failed;
                    return null;
                } 

                _req_st = RequestState.Completed;
                return res;
            }

            _req_st = RequestState.Failed;
            return null;
        }


    }
    public class SetPortETypeRequest : Request
    {
        public SetPortETypeRequest(Connection conn, int port_id, Insight.Port.EndpointType etype): base(conn, true)
        {
            String et;

            // Any value other than Client is sent as "SERVER".
            if (etype == Insight.Port.EndpointType.Client)
                et = "CLIENT";
            else
                et = "SERVER";

            _req = String.Format("API:PORT{0}:ETYPE {1}", port_id, et);
            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            // Passes 400 to DoPolledRequest, as the other set requests in this group do.
            return DoPolledRequest (400);
        }
    }
}
