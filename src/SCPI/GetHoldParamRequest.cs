/*
 * Reads which pulse parameter is held, using "SOURce:PULSe:HOLD?", and maps the reply onto the
 * HoldParam values DutyCycle or Width.
 */
using System;
using LanviVel;


namespace SCPI
{
    public class GetHoldParamRequest : Request
    {
        public GetHoldParamRequest(Connection conn): base(conn)
        {
            _req = "SOURce:PULSe:HOLD?";

            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                GetHoldParamRequestResult res = new GetHoldParamRequestResult ();
                // Matching is by substring and "DCYCLE" is tested first, so a reply containing
                // both words reads as DutyCycle. A reply with neither word fails.
                if(_rsp.Contains("DCYCLE"))
                {
                    res.HoldParam = LanviVel.PWM.Config.HoldParam.DutyCycle;
                }
                else if(_rsp.Contains("WIDTH"))
                {
                    res.HoldParam = LanviVel.PWM.Config.HoldParam.Width;
                }
                else
                {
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
}
