/*
 * Sends "API:PORT:COUNT?" and decodes the reply as an integer port count. A null or non-integer
 * reply sets Failed and returns null.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class PortCountRequest : Request
    {
        public PortCountRequest(Connection conn): base(conn, false)
        {
            _req = "API:PORT:COUNT?";
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                PortCountRequestResult res = new PortCountRequestResult ();
                if(Int32.TryParse(this._rsp, out int port_count))
                {
                    res.Count = port_count;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
