/*
 * Reads and sets a port's pair configuration, Standard, Gateway or Sniffer, through
 * "API:PORT<n>:PPCFG". The get request matches the full words in the reply. The set request writes
 * the same words and uses the base class's polled path.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class GetPortPCfgRequest : Request
    {
        public GetPortPCfgRequest(Connection conn, int port_id): base(conn)
        {
            _req = String.Format("API:PORT{0}:PPCFG?", port_id);
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetPortPCfgRequestResult res = new GetPortPCfgRequestResult ();
                // Words are tested in the order STANDARD, GATEWAY, SNIFFER, and the first
                // substring found wins. A reply with none of them fails.
                if (this._rsp.Contains ("STANDARD"))
                    res.PCfg = Insight.Port.PairCfg.Standard;
                else if(this._rsp.Contains ("GATEWAY"))
                    res.PCfg = Insight.Port.PairCfg.Gateway;
                else if(this._rsp.Contains ("SNIFFER"))
                    res.PCfg = Insight.Port.PairCfg.Sniffer;
                else
                {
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
    public class SetPortPCfgRequest : Request
    {
        public SetPortPCfgRequest(Connection conn, int port_id, Insight.Port.PairCfg pcfg): base(conn, true)
        {
            String np;

            // Any value other than Standard or Gateway is sent as "SNIFFER".
            if (pcfg == Insight.Port.PairCfg.Standard)
                np = "STANDARD";
            else if(pcfg == Insight.Port.PairCfg.Gateway)
                np = "GATEWAY";
            else
                np = "SNIFFER";

            // Example: port 2 with Gateway gives "API:PORT2:PPCFG GATEWAY".
            _req = String.Format("API:PORT{0}:PPCFG {1}", port_id, np);
            _req_st = RequestState.Initialised;
        }

        public override SCPI.RequestResult Do()
        {            
            return DoPolledRequest (400);
        }
    }
}
