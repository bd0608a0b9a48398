/*
 * Reads the part number with "PIA:INFO:PARTNUMBER?" and keeps only the first word of the reply.
 */
using System.Text.RegularExpressions;
using LanviVel;

namespace SCPI
{
    public class GetPIAPartNoRequest : Request
    {
        public GetPIAPartNoRequest(Connection conn): base(conn, 2000)
        {
            _req = "PIA:INFO:PARTNUMBER?";
            _req_st = RequestState.Initialised;
        }

        override protected RequestResult Decode()
        {
            if (_rsp != null) {
                GetPIAPartNoRequestResult res = new GetPIAPartNoRequestResult();

                // Captures the leading run of non-whitespace, so "X1 extra" gives "X1". A reply
                // that is empty or starts with whitespace does not match and the request fails.
                Regex _regex = new Regex ("^(\\S+)", RegexOptions.IgnoreCase);

                Match m = _regex.Match(_rsp);

                if (m.Success) {      
                    res.PartNumber = m.Groups [1].Value;
                    _req_st = RequestState.Completed;
                    return res;
                }
            }

            _req_st = RequestState.Failed;
            return null;
        }
    }
}
