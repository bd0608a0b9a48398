/*
 * Reads one port's configuration block with "API:CFG:READ" and returns it as a single line of
 * text.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class ReadDeviceCfgRequest : Request
    {
        public ReadDeviceCfgRequest(Connection conn, int port_id): base(conn, 5000)
        {
            _req = String.Format("API:CFG:READ {0}", port_id);
            _req_st = RequestState.Initialised;
        }

        public ReadDeviceCfgRequest(Connection conn, int port_id, int retries, int tmout) : base (conn, retries, tmout)
        {
            _req = String.Format("API:CFG:READ {0}", port_id);
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                ReadDeviceCfgRequestResult res = new ReadDeviceCfgRequestResult ();

                // Removes every CR and LF, so "AB\r\nCD" becomes "ABCD". Any non-null reply
                // completes, even an empty one.
                res.ConfigBlock = this._rsp.Replace("\r\n", "").Replace("\n", "").Replace("\r","");                

                _req_st = RequestState.Completed;
                return res;
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
