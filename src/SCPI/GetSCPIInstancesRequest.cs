/*
 * Reads the instance count with "PIA:INFO:INSTANCES?" and returns it as an integer. A null reply,
 * or one that does not parse as an Int32, sets Failed and returns null.
 */
using System;
using LanviVel;


namespace SCPI
{
        public class GetSCPIInstancesRequest : Request
        {
            public GetSCPIInstancesRequest (Connection conn): base(conn, 2000)
            {
                _req = "PIA:INFO:INSTANCES?";
                _req_st = RequestState.Initialised;
            }

            override protected RequestResult Decode()
            {
                if (_rsp != null) {
                    SCPIInstancesRequestResult res = new SCPIInstancesRequestResult();

                    if (Int32.TryParse (_rsp, out Int32 instances)) {

                        res.Instances = instances;
                        _req_st = RequestState.Completed;
                        return res;
                    }
                }

                _req_st = RequestState.Failed;
                return null;
            }
        }

}
