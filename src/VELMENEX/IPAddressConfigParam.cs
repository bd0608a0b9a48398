/*
 * Holds a single IP address, parsed with IPAddress.TryParse. Text that fails to parse yields null
 * instead of an array, and the value prints through IPAddress.ToString.
 */
using System.Net;

namespace VELMENEX
{
	public class IPAddressConfigParam : ConfigParam<IPAddress>
	{
		public IPAddressConfigParam(string name, string descr, bool restricted, string dflt) : base(name, descr, restricted, dflt, 1, null, null) { }

		public override string ValueAsString()
		{
			return Value[0].ToString();
		}

		protected override IPAddress[] ConvertString(string s)
		{
			IPAddress res;
			bool ok;

			ok = IPAddress.TryParse(s, out res);

			return ok ? new IPAddress[] { res } : null;
		}

		public override string ParamType()
		{
			return "ipaddrp";
		}
	}
}
