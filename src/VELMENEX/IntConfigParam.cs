/*
 * Declares the 32-bit integer parameter type, tagged "intp". The four constructors differ only in
 * whether the element count and bounds are given, defaulting to one element and bounds of 0 and 0.
 */
using System;

namespace VELMENEX
{
	public class IntConfigParam : ConfigParam<Int32>
	{

		public IntConfigParam(string name, string descr, bool restricted, string dflt, int nelems, int min, int max) : base(name, descr, restricted, dflt, nelems, min, max) { }
		public IntConfigParam(string name, string descr, bool restricted, string dflt, int min, int max) : base(name, descr, restricted, dflt, 1, min, max) { }
		public IntConfigParam(string name, string descr, bool restricted, string dflt, int nelems) : base(name, descr, restricted, dflt, nelems, 0, 0) { }
		public IntConfigParam(string name, string descr, bool restricted, string dflt) : base(name, descr, restricted, dflt, 1, 0, 0) { }

		public override string ParamType()
		{
			return "intp";
		}
	}
}
