/*
 * Stores a single boolean that is read and written only as the words "Enabled" or "Disabled".
 */
namespace VELMENEX
{
	public class EnableConfigParam : ConfigParam <bool> {

		public EnableConfigParam (
			string name, string descr, bool restricted, string dflt)
			: base (name, descr, restricted, dflt, 1, false, false)
		{
		}

		public override string ValueAsString () {
			return this.Value [0] ? "Enabled" : "Disabled";
		}
		protected override bool [] ConvertString (string s) {
			bool [] bv = new bool [1];
			// Only these four spellings are accepted. Any other input returns null, so
			// SetValue(string) fails and the constructor throws.
			if (s == "Enabled" || s == "enabled")
				bv [0] = true;
			else if (s == "Disabled" || s == "disabled")
				bv [0] = false;
			else
				return null;
			return bv;
		}

		public override string ParamType () {
			return "enablep";
		}
	}
}
