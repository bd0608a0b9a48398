/*
 * Extends the single-element float parameter with time units, tagged "timep". Its XML adds a units
 * element after whatever the base class writes. A TimeUnits value outside the three handled cases
 * leaves that element with empty text.
 */
using System.Xml;

namespace VELMENEX
{
	public class TimeConfigParam : FloatConfigParam
	{
		public readonly TimeUnits Units;

		public TimeConfigParam(string name, string descr, bool restricted, string dflt, TimeUnits units, float min, float max) : base(name, descr, restricted, dflt, min, max)
		{
			Units = units;
		}

		protected override void AddParamXML(XmlDocument doc, XmlNode parent)
		{
			base.AddParamXML(doc, parent);
			XmlNode units_node = doc.CreateNode("element", "units", "");
			switch (Units) {
				case TimeUnits.Microseconds: units_node.InnerText = "microseconds"; break;
				case TimeUnits.Milliseconds: units_node.InnerText = "milliseconds"; break;
				case TimeUnits.Seconds: units_node.InnerText = "seconds"; break;
			}
			parent.AppendChild(units_node);
		}

		public override string ParamType()
		{
			return "timep";
		}
	}
}
