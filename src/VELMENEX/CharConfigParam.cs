/*
 * Holds fixed-capacity text as a char array. Input is accepted only when strictly shorter than
 * NElems, so 16 elements admit at most 15 characters; longer text yields null.
 */
namespace VELMENEX
{
	public class CharConfigParam : ConfigParam<char>
	{
		public CharConfigParam(string name, string descr, bool restricted, string dflt, int nelems) : base(name, descr, restricted, dflt, nelems, '\0', '\0') { }

		public override string ValueAsString()
		{
			return new string(Value);
		}

		protected override char[] ConvertString(string s)
		{
			if (s.Length < NElems)
				return s.ToCharArray();
			else
				return null;
		}

		public override string ParamType()
		{
			return "charp";
		}
	}
}
