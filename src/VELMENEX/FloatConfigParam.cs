/*
 * Declares the single-precision float parameter type, tagged "floatp". The shorter constructors
 * default to one element and pass zero for both bounds when none are given.
 */
namespace VELMENEX
{
	public class FloatConfigParam : ConfigParam<float>
	{
		public FloatConfigParam(string name, string descr, bool restricted, string dflt, int nelems, float min, float max) : base(name, descr, restricted, dflt, nelems, min, max) { }
		public FloatConfigParam(string name, string descr, bool restricted, string dflt, float min, float max) : base(name, descr, restricted, dflt, 1, min, max) { }
		public FloatConfigParam(string name, string descr, bool restricted, string dflt, int nelems) : base(name, descr, restricted, dflt, nelems, 0.0f, 0.0f) { }
		public FloatConfigParam(string name, string descr, bool restricted, string dflt) : base(name, descr, restricted, dflt, 1, 0.0f, 0.0f) { }

		public override string ParamType()
		{
			return "floatp";
		}
	}
}
