/*
 * Typed configuration parameters hold a fixed-length array of T values that is read from and
 * written as comma-separated text under the en-US culture. The constructor sets NElems and the
 * optional Range, then parses the default string through the virtual ConvertString and copies the
 * result into Value. Both SetValue overloads and ToDefault replace Value with a clone and call
 * WasSet(true). AddParamXML writes the ValueAsString output into a "value" element under the given
 * parent.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Linq;

namespace VELMENEX
{
	public abstract class ConfigParam<T> : ConfigParam {

		public T [] Value { get; private set; }

		public T [] Dflt { get; private set; }

		public int NElems { get; private set; }

		public Range <T> Range { get; private set; }

		public ConfigParam (
			string name, string description, bool restricted,
			string dflt, int nelems, dynamic min, dynamic max)
			: base (name, description, restricted) {
			this.NElems = nelems;
			// A Range is built only when a bound differs from default(T). For example, min 0 and
			// max 0 for int means no clipping.
			if (min != default (T) || max != default (T))
				this.Range = new Range <T> (min, max);
			// NElems and Range are set first because the parse reads them. A subclass override
			// runs here, before the subclass constructor body.
			this.Dflt = ConvertString (dflt);
			if (this.Dflt == null) {
				throw new ArgumentException ("Couldn't " +
					"convert default string \"" + dflt +
					"\"", "dflt");
			}
			// The clone keeps Value and Dflt in separate arrays, so later writes to Value elements
			// leave the default intact.
			this.Value = (T []) this.Dflt.Clone ();
		}

		public override void ToDefault () {
			this.SetValue (this.Dflt);
		}

		public virtual bool SetValue (T [] vs) {
			// A null array or one of the wrong length returns false and leaves Value unchanged.
			if ((vs != null)  &&
					(this.NElems == vs.Count ())) {
				this.Value = (T []) vs.Clone ();
				this.WasSet (true);
				return true;
			}
			return false;
		}

		public override bool SetValue (string v) {

			// ConvertString checks the element count. A malformed element makes Convert.ChangeType
			// throw, and the exception propagates.
			T [] vs = this.ConvertString (v);
			if (vs != null) {
				this.Value = (T []) vs.Clone ();
				this.WasSet (true);
				return true;
			}
			return false;
		}

		public override string ValueAsString () {

			CultureInfo old_current = CultureInfo.CurrentCulture;
			// The fixed culture makes 1.5 render as "1.5" and not "1,5", whatever the thread
			// culture is.
			CultureInfo.CurrentCulture = new CultureInfo ("en-US", false);
			string vs = String.Join (", ", this.Value);
			CultureInfo.CurrentCulture = old_current;
			return vs;
		}

		protected virtual T [] ConvertString (string s) {
			CultureInfo old_current = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo ("en-US", false);
			try {
				string [] strs = s.Split (',');

				// With NElems 3, the input "1,2" prints a message and returns null.
				if (strs.Count () != this.NElems) {
					Console.WriteLine ("Couldnt convert string " +
						"- invalid number of elements! " +
						"nelems = " + this.NElems + ", " +
						"elems.count = " + strs.Count ());
				} else {
					T [] tv = new T [this.NElems];
					for (int i = 0; i < this.NElems; i++) {
						tv [i] = (T) Convert.ChangeType (strs [i], typeof (T));
					}
					if (this.Range != null)
						this.Range.Clip (tv);
					return tv;
				}
				return null;
			} finally {
				// The thread culture is restored even when a conversion throws.
				CultureInfo.CurrentCulture = old_current;
			}
		}

		protected override void AddParamXML (XmlDocument doc, XmlNode parent) {
			XmlNode valuenode = doc.CreateNode ("element", "value", "");

			valuenode.InnerText = this.ValueAsString ();
			parent.AppendChild (valuenode);
		}
	}
}
