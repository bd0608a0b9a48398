/*
 * Reads and sets a port's protocol, Normal or Compatibility, through "API:PORT<n>:PROTO". The get
 * request looks for the full words in the reply. The set request sends the short forms "NORM" and
 * "COMP".
 */
using System;
using LanviVel;

namespace SCPI
{
    public class GetPortProtoRequest : Request
    {
        public GetPortProtoRequest(Connection conn, int port_id): base(conn, false)
        {
            _req = String.Format("API:PORT{0}:PROTO?", port_id);
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPortProtoRequestResult res = new GetPortProtoRequestResult ();

                // "NORMAL" is tested before "COMPATIBILITY". A reply with neither fails.
                if (this._rsp.Contains ("NORMAL")) {
                    res.Proto = Insight.Port.Protocol.Normal;
                } else if(this._rsp.Contains ("COMPATIBILITY")) {
                    res.Proto = Insight.Port.Protocol.Compatibility;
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
    public class SetPortProtoRequest : Request
    {
        public SetPortProtoRequest(Connection conn, int port_id, Insight.Port.Protocol proto): base(conn, true)
        {
            String np;

            // Only Normal maps to "NORM". Every other value is sent as "COMP".
            if (proto == Insight.Port.Protocol.Normal)
                np = "NORM";
            else
                np = "COMP";

            _req = String.Format("API:PORT{0}:PROTO {1}", port_id, np);
            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
