/*
 * Holds one thermistor configuration in Value[0]. It is either an NTC, with a beta and a 25 °C
 * resistance, or a PTC, with a reference temperature, a reference resistance and coefficients A
 * and B. Its text form is "NTC,beta,r25c" or "PTC,tref,rref,a,b": ConvertString parses it and
 * ValueAsString produces it, both under a temporarily swapped en-US current culture. The typed
 * getters throw when the stored kind does not match. In XML the value node carries only the kind,
 * while AddParamParams emits each coefficient as its own parameter element.
 */
using System;
using System.Linq;
using System.Xml;
using System.Globalization;

namespace VELMENEX
{
	public class ThermConfigParam : ConfigParam<ThermCfg>
	{
		/// <summary>
		/// This getter and the NTC and PTC getters below check the stored kind first and throw
		/// InvalidOperationException on the other kind, so callers must test Value[0].Type before
		/// reading.
		/// </summary>
		public int Beta
        {
			get
            {
				if (Value[0].Type == ThermType.ThermNTC)
					return (Value[0] as NTCThermCfg).Beta;
				else
					throw new System.InvalidOperationException("Attempt to access NTC parameter but we are not!");
            }
        }

		public int R25C
		{
			get
			{
				if (Value[0].Type == ThermType.ThermNTC)
					return (Value[0] as NTCThermCfg).R25C;
				else
					throw new System.InvalidOperationException("Attempt to access NTC parameter but we are not!");
			}
		}

		public int TRef
		{
			get
			{
				if (Value[0].Type == ThermType.ThermPTC)
					return (Value[0] as PTCThermCfg).TRef;
				else
					throw new System.InvalidOperationException("Attempt to access PTC parameter but we are not!");
			}
		}

		public int RRef
		{
			get
			{
				if (Value[0].Type == ThermType.ThermPTC)
					return (Value[0] as PTCThermCfg).RRef;
				else
					throw new System.InvalidOperationException("Attempt to access PTC parameter but we are not!");
			}
		}
		public float A
		{
			get
			{
				if (Value[0].Type == ThermType.ThermPTC)
					return (Value[0] as PTCThermCfg).A;
				else
					throw new System.InvalidOperationException("Attempt to access PTC parameter but we are not!");
			}
		}

		public float B
		{
			get
			{
				if (Value[0].Type == ThermType.ThermPTC)
					return (Value[0] as PTCThermCfg).B;
				else
					throw new System.InvalidOperationException("Attempt to access PTC parameter but we are not!");
			}
		}

		/// <summary>
		/// Each AsString property swaps the current culture to en-US around the conversion and
		/// restores it afterwards, so decimals print with a period whatever the user's settings.
		/// </summary>
		public string TRefAsString
        {
			get
            {
				CultureInfo info = CultureInfo.CurrentCulture;
				CultureInfo us_info = new CultureInfo("en-US", false);
				CultureInfo.CurrentCulture = us_info;

				string res = TRef.ToString();

				CultureInfo.CurrentCulture = info;

				return res;
            }
        }

		public string RRefAsString
		{
			get
			{
				CultureInfo info = CultureInfo.CurrentCulture;
				CultureInfo us_info = new CultureInfo("en-US", false);
				CultureInfo.CurrentCulture = us_info;

				string res = RRef.ToString();

				CultureInfo.CurrentCulture = info;

				return res;
			}
		}
		public string AAsString
		{
			get
			{
				CultureInfo info = CultureInfo.CurrentCulture;
				CultureInfo us_info = new CultureInfo("en-US", false);
				CultureInfo.CurrentCulture = us_info;

				string res = A.ToString();

				CultureInfo.CurrentCulture = info;

				return res;
			}
		}
		public string BAsString
		{
			get
			{
				CultureInfo info = CultureInfo.CurrentCulture;
				CultureInfo us_info = new CultureInfo("en-US", false);
				CultureInfo.CurrentCulture = us_info;

				string res = B.ToString();

				CultureInfo.CurrentCulture = info;

				return res;
			}
		}

		public string BetaAsString
		{
			get
			{
				CultureInfo info = CultureInfo.CurrentCulture;
				CultureInfo us_info = new CultureInfo("en-US", false);
				CultureInfo.CurrentCulture = us_info;

				string res = Beta.ToString();

				CultureInfo.CurrentCulture = info;

				return res;
			}
		}

		public string R25CAsString
		{
			get
			{
				CultureInfo info = CultureInfo.CurrentCulture;
				CultureInfo us_info = new CultureInfo("en-US", false);
				CultureInfo.CurrentCulture = us_info;

				string res = R25C.ToString();

				CultureInfo.CurrentCulture = info;

				return res;
			}
		}

		public ThermConfigParam(string name, string descr, bool restricted, string dflt) : base(name, descr, restricted, dflt, 1, null, null) { }

		/// <summary>
		/// Any kind other than NTC takes the PTC branch. The en-US culture keeps commas out of
		/// decimals: in a decimal-comma culture A = 0.5 would print as "0,5", and the text would
		/// split into six tokens, which ConvertString rejects.
		/// </summary>
		public override string ValueAsString()
		{
			string res;
			CultureInfo info = CultureInfo.CurrentCulture;
			CultureInfo us_info = new CultureInfo("en-US", false);
			CultureInfo.CurrentCulture = us_info;

			if (Value[0].Type == ThermType.ThermNTC) {
				NTCThermCfg val = Value[0] as NTCThermCfg;

				res = "NTC," + val.Beta.ToString() + "," + val.R25C.ToString();
			} else {
				PTCThermCfg val = Value[0] as PTCThermCfg;

				res = "PTC," + val.TRef.ToString() + "," + val.RRef.ToString() + "," + val.A.ToString() + "," + val.B.ToString();
			}
			
			CultureInfo.CurrentCulture = info;

			return res;
		}

		public bool SetValueNTC(string beta, string r25c)
        {
			return base.SetValue("NTC," + beta + "," + r25c);
        }

		public bool SetValueNTC(int beta, int r25c)
		{
			return base.SetValue("NTC," + beta.ToString() + "," + r25c.ToString());
		}

		/// <summary>
		/// The space after "PTC," ends up in the second token. Integer parsing tolerates leading
		/// white space, so ConvertString still accepts it.
		/// </summary>
		public bool SetValuePTC(string tref, string rref, string a, string b)
		{
			return base.SetValue("PTC, " + tref + "," + rref + "," + a + "," + b);
		}

		/// <summary>
		/// A and B are formatted with the invariant culture so that the period separator survives
		/// the comma split when the text is parsed.
		/// </summary>
		public bool SetValuePTC(int tref, int rref, float a, float b)
		{
			return base.SetValue("PTC, " + tref.ToString() + "," + rref.ToString() + "," + a.ToString(CultureInfo.InvariantCulture) + "," + b.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Requires either exactly 3 tokens led by "NTC" or exactly 5 led by "PTC", with every
		/// number parsing cleanly. Anything else, such as "NTC,3950" or "ntc,3950,10000", returns
		/// null.
		/// </summary>
		protected override ThermCfg[] ConvertString(string s)
		{
			ThermCfg[] res = null;
			CultureInfo info = CultureInfo.CurrentCulture;
			CultureInfo us_info = new CultureInfo("en-US", false);
			CultureInfo.CurrentCulture = us_info;
			string[] tokens = s.Split(',');

			if (tokens.Count() == 3 && tokens[0] == "NTC") {
				int beta, r25c;

				if (Int32.TryParse(tokens[1], out beta) && Int32.TryParse(tokens[2], out r25c))
					res = new ThermCfg[] { new NTCThermCfg(beta, r25c) };
			}

			if (tokens.Count() == 5 && tokens[0] == "PTC") {
				int tref, rref;
				float a, b;

				if (Int32.TryParse(tokens[1], out tref) && Int32.TryParse(tokens[2], out rref) && Single.TryParse(tokens[3], out a) && Single.TryParse(tokens[4], out b))
					res = new ThermCfg[] { new PTCThermCfg(tref, rref, a, b) };
			}

			CultureInfo.CurrentCulture = info;

			return res;
		}

		/// <summary>
		/// Writes only the kind, "NTC" or "PTC", as the value; the numbers go out separately
		/// through AddParamParams.
		/// </summary>
		protected override void AddParamXML(XmlDocument doc, XmlNode parent)
		{
			XmlNode val_node = doc.CreateNode("element", "value", "");
			val_node.InnerText = ValueAsString().Split(',').First<string>();
			parent.AppendChild(val_node);
		}

		protected override void AddParamParams(XmlDocument doc, XmlNode parent)
		{
			// Uses the first space-separated word of Name as a prefix, so a parameter named "T1
			// Sensor" yields entries such as "T1 Beta" or "T1 Tref".
			string name_base = Name.Split(' ').First<string>();

			if (Value[0].Type == ThermType.ThermNTC) {
				AddXmlNode(doc, parent, name_base + " Beta", "intp", BetaAsString);
				AddXmlNode(doc, parent, name_base + " R25C", "intp", R25CAsString);
			} else {
				AddXmlNode(doc, parent, name_base + " Tref", "intp", TRefAsString);
				AddXmlNode(doc, parent, name_base + " Rref", "intp", RRefAsString);
				AddXmlNode(doc, parent, name_base + " A", "floatp", AAsString);
				AddXmlNode(doc, parent, name_base + " B", "floatp", BAsString);
			}
		}

		/// <summary>
		/// Appends a parameter element holding name, type and value child elements in that order.
		/// </summary>
		private void AddXmlNode(XmlDocument doc, XmlNode parent, string name, string type, string value)
		{
			XmlNode top_node = doc.CreateNode("element", "parameter", "");
			XmlNode name_node = doc.CreateNode("element", "name", "");
			XmlNode type_node = doc.CreateNode("element", "type", "");
			XmlNode val_node = doc.CreateNode("element", "value", "");

			name_node.InnerText = name;
			type_node.InnerText = type;
			val_node.InnerText = value;

			top_node.AppendChild(name_node);
			top_node.AppendChild(type_node);
			top_node.AppendChild(val_node);

			parent.AppendChild(top_node);
		}

		public override string ParamType()
		{
			return "ttypep";
		}
	}
}
