/*
 * Sets the CoAP timeout by sending "COAP:CFG:TMOUT <ms>" and then runs DoPolledRequest with 400.
 */
using LanviVel;

namespace SCPI
{
    public class SetCoAPTmoutRequest : Request
    {
        public SetCoAPTmoutRequest(Connection conn, int tmout_ms): base(conn, true)
        {
            _req = "COAP:CFG:TMOUT " + tmout_ms.ToString();

            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
