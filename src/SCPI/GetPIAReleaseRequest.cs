/*
 * Reads the release string with "PIA:INFO:RELEASE?" and keeps only the first word of the reply.
 */
using System.Text.RegularExpressions;
using LanviVel;

namespace SCPI
{
    public class GetPIAReleaseRequest : Request
    {
        public GetPIAReleaseRequest(Connection conn): base(conn, 2000)
        {
            _req = "PIA:INFO:RELEASE?";
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (_rsp != null) {
                GetPIAReleaseRequestResult res = new GetPIAReleaseRequestResult();

                // Captures the leading run of non-whitespace, so "R2 extra" gives "R2". A reply
                // that is empty or starts with whitespace does not match, which gives Failed.
                Regex _regex = new Regex ("^(\\S+)", RegexOptions.IgnoreCase);

                Match m = _regex.Match(_rsp);
                  

                if (m.Success) {      
                    res.Release = m.Groups [1].Value;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }

            _req_st = RequestState.Failed;
            return null;
        }
    }
}
