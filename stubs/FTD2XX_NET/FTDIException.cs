// Stand-in for FTDI's FTD2XX_NET wrapper (not served by any registry): the exception the wrapper's
// constructor may throw, caught by SCPI/USBConnection.cs.
using System;

namespace FTD2XX_NET
{
    public class FTDIException : Exception
    {
        public FTDIException(string message) : base(message) { }
    }
}
