namespace VELMENEX
{
	/// <summary>
	/// A single string parameter with no element-count check or Range.
	/// </summary>
	public class StringConfigParam : ConfigParam <string> {

		public StringConfigParam (
			string name, string descr, bool restricted, string dflt)
			: base (name, descr, restricted, dflt, 1, null, null) {
		}

		public override string ValueAsString () {
			return string.Copy (this.Value [0]);
		}

		protected override string [] ConvertString (string s) {
			// The whole input is one element, commas included.
			return new string [1] { string.Copy (s) };
		}

		public override string ParamType () {
			return "stringp";
		}
	}
}
