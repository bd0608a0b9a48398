/*
 * Describes one axis of a lookup table: its name, row/column/page kind, units and values. The
 * values either live in a private copy or are read from a named parameter of the "Model"
 * configuration. That referenced parameter is looked up once and cached; Values converts its float
 * array on every read, and SetValues writes back to it as text. An optional per-unit parameter
 * scales the values in NonPuValues, and the two XML string properties serialize the kind and the
 * values.
 */
using System;

namespace VELMENEX
{
	public class AxisDescr<T>
	{
		public string Name { get; }
		public AxisType Type { get; }
		public string Units { get; }
		public readonly string RefName;
		private ConfigParam _ref;
		private T[] _values;
		private int _nelems;
		public bool MutableValues { get; }
		public bool MutableDimension { get; }
		public readonly string PuRefName;
		private ConfigParam _puref;

		/// <summary>
		/// Resolved on first use and then cached. Throws if the configuration set has no "Model"
		/// entry, and stays null for axes built with their own values.
		/// </summary>
		private ConfigParam RefParam {
			get {
				if (RefName == null)
					return null;

				if (_ref == null) {
					Config model_config;

					if (!TJEvalBoard.Instance.Configs.GetConfig("Model", out model_config))
						throw new System.Exception("internal error!");

					_ref = model_config.GetParam(RefName);
				}
				return _ref;
			}
		}

		private ConfigParam PuRefParam {
			get {
				if (PuRefName == null)
					return null;

				if (_puref == null) {
					Config model_config;

					if (!TJEvalBoard.Instance.Configs.GetConfig("Model", out model_config))
						throw new System.Exception("internal error!");

					_puref = model_config.GetParam(PuRefName);
				}
				return _puref;
			}
		}

		/// <summary>
		/// A referenced axis reports the count stored by its constructor or by the last successful
		/// SetValues, not the parameter's current length.
		/// </summary>
		public int NElems {
            get {
				if (_values == null)
                    return _nelems;
                else
                    return Values.Length;
            }
        }

		public T[] Values {
			get {
				if (_values == null)
					return RefValues();
				else
					return _values;
			}
		}

		public T[] RealValues
        {
			get
			{
				T[] nonpu = NonPuValues;
				return nonpu == null ? Values : nonpu;
			}
        }

		/// <summary>
		/// Multiplies each value by the first element of the per-unit parameter, using dynamic so
		/// the product works for any numeric T. For values {1, 2} and a first element of 400 the
		/// result is {400, 800}. Null when no per-unit name was given.
		/// </summary>
		public T[] NonPuValues
        {
			get
            {
				if (PuRefParam == null) return null;

				T[] values = Values;
				T[] nonpu = new T[values.Length];
				for (int i = 0; i < values.Length; i++)
					nonpu[i] = (T)((dynamic)values[i] * (PuRefParam as ConfigParam<float>).Value[0]);

				return nonpu;
            }
        }

		/// <summary>
		/// Builds a fresh array on every call, so edits to the returned array never reach the
		/// parameter. The dynamic cast truncates for an integral T, so 2.7f becomes 2.
		/// </summary>
		private T[] RefValues()
		{
			float[] values = (RefParam as FloatConfigParam).Value;
			T[] result = new T[values.Length];

			for (int i = 0; i < values.Length; i++)
				result[i] = (T)(dynamic)values[i];

			return result;
		}

		public bool SetValues(T[] values)
		{
			if (RefParam == null) {
				_values = (T[])values.Clone();
				return true;
			}

			string[] strings = new string[values.Length];
			for (int i = 0; i < values.Length; i++)
				strings[i] = Convert.ToString(values[i], System.Globalization.CultureInfo.InvariantCulture);

			// A referenced axis writes comma-joined text into the parameter, e.g. {1, 2.5} becomes
			// "1,2.5" whatever the user's culture; the count changes only if the parameter accepts it.
			string str = String.Join(",", strings);

			if (RefParam.SetValue(str)) {
				_nelems = values.Length;
				return true;
			} else
				return false;
		}

		public string TypeXMLString {
			get {
				switch (Type) {
					case AxisType.Row:
						return "row";
					case AxisType.Column:
						return "col";
					case AxisType.Page:
						return "page";
					default:
						throw new System.ArgumentException("something went wrong!");
				}
			}
		}

		public string ValuesXMLString {
			get {
				string []strings = new string[Values.Length];
				for (int i = 0; i < Values.Length; i++)
					strings[i] = Values[i].ToString();

				return String.Join(",", strings);
			}
		}

		/// <summary>
		/// The defaults are cloned, so later changes to the caller's array do not move the axis.
		/// </summary>
		public AxisDescr(string name, AxisType type, string units, T[] dflt_values, bool mutable_values, bool mutable_dimension, string puref)
		{
			Name = name;
			Type = type;
			Units = units;
			_values = (T[])dflt_values.Clone();
			RefName = null;
			MutableValues = mutable_values;
			MutableDimension = mutable_dimension;
			PuRefName = puref;
		}
		public AxisDescr(string name, AxisType type, string units, string reference, bool mutable_values, bool mutable_dimension, int nelems, string puref)
		{
			Name = name;
			Type = type;
			Units = units;
			_values = null;
			RefName = reference;
			MutableValues = mutable_values;
			MutableDimension = mutable_dimension;
			_nelems = nelems;
			PuRefName = puref;
		}

	}
}
