/*
 * Sends "API:DEV:COUN?" and decodes the reply as an integer device count. A null reply, or one
 * that does not parse as an int, sets the state to Failed and returns null.
 */
using System;
using LanviVel;

namespace SCPI
{
    public class DeviceCountRequest : Request
    {
        public DeviceCountRequest(Connection conn): base(conn)
        {
            _req = "API:DEV:COUN?";
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (this._rsp != null) {
                DeviceCountRequestResult res = new DeviceCountRequestResult ();
                if(Int32.TryParse(this._rsp, out int device_count))
                {
                    res.Count = device_count;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }                        

            _req_st = RequestState.Failed;
            return null;
        }

    }
}
