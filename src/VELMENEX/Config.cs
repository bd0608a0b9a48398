/*
 * Holds a named set of configuration parameters, keyed by parameter name, and moves them to and
 * from XML. AsXMLDoc writes the parameters out, and ProcessParams reads values back from a list of
 * parameter nodes. Reading sends each node through ProcessParam, which chooses how to parse it by
 * the parameter's runtime type. Thermistor and table parameters also search the whole node list
 * for sibling parameters: thermistor coefficients, and the axis sizes that a table axis refers to.
 * Every failure is reported on the console, and the methods return false rather than throw.
 */
using System.Collections.Generic;
using System;


using System.Linq;
using System.Xml;
namespace VELMENEX
{
    public class Config
    {
        /// <summary>
        /// Lookup table built once in the constructor; GetParam, Params and ToDefault all read it,
        /// and the parameter objects are changed in place, never replaced.
        /// </summary>
        Dictionary<string, ConfigParam> _params;

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Path { get; private set; }

        public Config(string name, string description, string path, List<ConfigParam> parameters)
        {
            Name = name;
            Description = description;
            Path = path;
            // ToDictionary throws if two parameters share a Name, so every parameter name must be
            // unique within one Config.
            _params = parameters.ToDictionary(p => p.Name);
        }

        /// <summary>
        /// Lazily yields the dictionary's values, so each enumeration reflects the parameters
        /// currently held.
        /// </summary>
        public IEnumerable<ConfigParam> Params
        {
            get
            {
                foreach (var kv in _params)
                {
                    yield return kv.Value;
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown name; ProcessParams relies on this to
        /// skip unknown parameters with only a warning.
        /// </summary>
        public ConfigParam GetParam(string name)
        {
            if (_params.ContainsKey(name))
            {
                return _params[name];
            }
            return null;
        }

        public void ToDefault()
        {
            foreach (var param in Params)
            {
                param.ToDefault();
            }
        }

        /// <summary>
        /// Builds the tree as Path element &gt; config &gt; name, overview, then one node per
        /// exported parameter; each parameter appends its own node through AddXMLNode.
        /// </summary>
        public XmlDocument AsXMLDoc()
        {
            var doc = new XmlDocument();
            var dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The new document has no root yet, so root is null here and InsertBefore simply
            // places the declaration as the first child.
            var root = doc.DocumentElement;
            doc.InsertBefore(dec, root);

            // Path becomes the outermost element's name, so it must be usable as an XML element
            // name.
            var elem = doc.CreateNode(XmlNodeType.Element, Path, "");

            var config = doc.CreateNode(XmlNodeType.Element, "config", "");

            var name = doc.CreateNode(XmlNodeType.Element, "name", "");
            name.InnerText = Name;
            config.AppendChild(name);

            var overview = doc.CreateNode(XmlNodeType.Element, "overview", "");
            overview.InnerText = Description;
            config.AppendChild(overview);

            foreach (var p in Params)
            {
                // Restricted parameters are left out of the output unless ExternallySet is true.
                if ((!p.Restricted) || (p.ExternallySet))
                {
                    p.AddXMLNode(doc, config);
                }
            }

            elem.AppendChild(config);
            doc.AppendChild(elem);

            return doc;
        }

        // Sets param values from node list (unknown params are skipped with a warning)
        public bool ProcessParams(XmlNodeList nodes)
        {
            // The full node list is kept and passed down with each node, because thermistor and
            // table parsing look up other parameters in the same list.
            foreach (XmlNode node in nodes)
            {
                string name;
                if (!GetNodeValue(node, "name", out name))
                {
                    Console.WriteLine("Error, no name element in parameter!" + node.OuterXml);
                    // Returning here stops at the first bad node; parameters set from earlier
                    // nodes keep their new values.
                    return false;
                }

                var param = GetParam(name);
                if (param == null)
                {
                    Console.WriteLine("Warning - unknown parameter " + name);
                }
                else if (!ProcessParam(nodes, node, param, name))
                {
                    Console.WriteLine("Failed to process " + name);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the thermistor type from the node's value element, then collects that type's
        /// coefficients from sibling parameters named after this one.
        /// </summary>
        bool ProcessTherm(XmlNodeList nodes, XmlNode node, ThermConfigParam p, string name)
        {
            // For example, "Therm1 F" gives "Therm1", and the beta is then looked up under "Therm1
            // Beta"; a name with no space is used whole.
            var short_name = name.Split(new char[] { ' ' }).First(); // thermistors end with a unit (e.g. F, K, etc.)

            string value;
            if (!GetNodeValue(node, "value", out value))
            {
                Console.WriteLine("Error - no value element in thermistor config");
                return false;
            }

            if (value == "NTC")
            {
                string beta;
                // A missing coefficient falls back to the parameter's current value as a string,
                // so each one can be supplied or left out on its own.
                if (!GetParamValueString(short_name + " Beta", nodes, out beta))
                {
                    Console.WriteLine("Using default value for beta (" + name + ")");
                    beta = p.BetaAsString;
                }

                string r25c;
                if (!GetParamValueString(short_name + " R25C", nodes, out r25c))
                {
                    Console.WriteLine("Using default value for r25c (" + name + ")");
                    r25c = p.R25CAsString;
                }

                return p.SetValueNTC(beta, r25c);

            }
            else if (value == "PTC")
            {
                string tref;
                if (!GetParamValueString(short_name + " Tref", nodes, out tref))
                {
                    Console.WriteLine("Using default value for tref (" + name + ")");
                    tref = p.TRefAsString;
                }

                string rref;
                if (!GetParamValueString(short_name + " Rref", nodes, out rref))
                {
                    Console.WriteLine("Using default value for rref (" + name + ")");
                    rref = p.RRefAsString;
                }

                string a;
                if (!GetParamValueString(short_name + " A", nodes, out a))
                {
                    Console.WriteLine("Using default value for a (" + name + ")");
                    a = p.AAsString;
                }

                string b;
                if (!GetParamValueString(short_name + " B", nodes, out b))
                {
                    Console.WriteLine("Using default value for b (" + name + ")");
                    b = p.BAsString;
                }

                return p.SetValuePTC(tref, rref, a, b);
            }
            else
            {
                Console.WriteLine("Error - unknown thermistor type " + value);
                return false;
            }

        }

        // Search the node list for a particular param and return value
        bool GetParamValueString(string name, XmlNodeList nodes, out string value)
        {
            foreach (XmlNode node in nodes)
            {
                string param_name;
                if (GetNodeValue(node, "name", out param_name) && (param_name == name))
                {
                    return GetNodeValue(node, "value", out value);
                }
            }
            value = null;
            return false;
        }

        // Search the node list for a particular param and return value
        bool GetParamValueInt(string name, XmlNodeList nodes, out int value)
        {
            // value stays 0 when the parameter is missing or its text is not a whole number.
            value = 0;
            string str_value;
            return GetParamValueString(name, nodes, out str_value) && int.TryParse(str_value, out value);
        }

        // Search the child nodes of "node" for node with a certain name and get it's int value
        bool GetChildIntElement(XmlNode node, string name, out int value)
        {
            // As with GetParamValueInt, value is 0 on any failure.
            value = 0;
            string str_value;
            return GetNodeValue(node, name, out str_value) && int.TryParse(str_value, out value);
        }

        // Search the child nodes of "node" for node with a certain name and get it's float array value
        bool GetChildFloatArrayElements(XmlNode node, string name, out float[] values)
        {
            // Save old locale
            System.Globalization.CultureInfo oldCI = System.Globalization.CultureInfo.CurrentCulture;
            // Make an english culture (because we always want to use "." as the decimal!)
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);

            // The try/finally puts the culture back on every path, including the early returns
            // below.
            values = null;
            try
            {
                string str_values;
                if (!GetNodeValue(node, name, out str_values))
                {
                    return false;
                }

                var elements = str_values.Split(new char[] { ',' });
                // On a parse failure this array stays assigned, with only the elements before the
                // bad one filled in.
                values = new float[elements.Length];
                for (int i = 0; i < elements.Length; i++)
                {
                    if (!float.TryParse(elements[i], out values[i]))
                    {
                        Console.WriteLine("Couldn't convert " + elements[i] + " to float!");
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                // Restore the old locale
                System.Globalization.CultureInfo.CurrentCulture = oldCI;
            }
        }

        // Get the type of axis
        bool GetAxisType(XmlNode axis, out AxisType axis_type)
        {
            // Row is only the placeholder value for a failed call; callers must check the return
            // value.
            axis_type = AxisType.Row;

            string type;
            if (!GetNodeValue(axis, "type", out type))
            {
                Console.WriteLine("Missing type element in axis!");
                return false;
            }
            switch (type)
            {
                case "row":
                    axis_type = AxisType.Row;
                    break;
                case "col":
                    axis_type = AxisType.Column;
                    break;
                case "page":
                    axis_type = AxisType.Page;
                    break;
                // Any type text other than row, col or page fails without a console message.
                default:
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Accepts only "yes" and "no"; a missing attribute or any other text fails, and value is
        /// then false.
        /// </summary>
        bool GetNodeBoolAttribute(XmlNode node, string name, out bool value)
        {
            value = false;
            foreach (XmlAttribute attribute in node.Attributes)
            {
                if (attribute.Name == name)
                {
                    if (attribute.Value == "yes")
                    {
                        value = true;
                    }
                    else if (attribute.Value == "no")
                    {
                        value = false;
                    }
                    else
                    {
                        Console.WriteLine("Unknown axis attribute value: \"" + attribute.Value + "\"");
                        return false;
                    }
                    return true;
                }
            }
            Console.WriteLine("Attribute \"" + name + "\" not found!");
            return false;

        }

        /// <summary>
        /// Finds the first axis child of the given type that has name and units elements and both
        /// yes/no attributes. Its values come from an inline "values" list or, failing that, from a
        /// "ref" naming another parameter whose value count sets the axis size. puref is optional.
        /// </summary>
        bool GetChildAxisDescr(XmlNode parent, XmlNodeList nodes, AxisType type, out AxisDescr<float> descr)
        {
            descr = null;
            foreach (XmlNode node in parent.ChildNodes)
            {
                AxisType axis_type;
                // An axis of the right type that lacks a required element or attribute is skipped,
                // and the search moves on to later axis children.
                if (node.Name == "axis" && GetAxisType(node, out axis_type) && (axis_type == type))
                {
                    string puref;
                    if (!GetNodeValue(node, "puref", out puref))
                    {
                        puref = null;
                    }
                    string name;
                    string units;
                    bool mutable_values;
                    bool mutable_dims;
                    if (GetNodeValue(node, "name", out name)
                        && GetNodeValue(node, "units", out units)
                        && GetNodeBoolAttribute(node, "mutablevalues", out mutable_values)
                        && GetNodeBoolAttribute(node, "mutabledimensions", out mutable_dims))
                    {
                        float[] values;
                        if (GetChildFloatArrayElements(node, "values", out values))
                        {
                            descr = new AxisDescr<float>(name, type, units, values, mutable_values, mutable_dims, puref);
                        }
                        else
                        {
                            string dims_ref;
                            if (GetNodeValue(node, "ref", out dims_ref))
                            {
                                int dim_size = -1;
                                foreach (XmlNode paramnode in nodes)
                                {
                                    string most_recent_param_name;
                                    string str_values;
                                    if (GetNodeValue(paramnode, "name", out most_recent_param_name) && most_recent_param_name == dims_ref && GetNodeValue(paramnode, "value", out str_values))
                                    {
                                        // Only the count matters here: a referenced value of
                                        // "10,20,30" gives dim_size 3.
                                        dim_size = str_values.Split(new char[] { ',' }).Length;
                                        break;
                                    }
                                }
                                if (dim_size < 0)
                                {
                                    Console.WriteLine("failed!");
                                    return false;
                                }
                                descr = new AxisDescr<float>(name, type, units, dims_ref, mutable_values, mutable_dims, dim_size, puref);
                            }
                        }
                        // An axis with neither parseable values nor a ref leaves descr null and
                        // returns false.
                        return descr != null;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Finds the table node with the given name; it needs row and column axes, while a page
        /// axis makes it a 3D table and its absence a 2D one.
        /// </summary>
        bool GetChildTableDescr(XmlNodeList nodes, XmlNodeList allnodes, string name, out TableDescr<float, float> table)
        {
            table = null;
            foreach (XmlNode node in nodes)
            {
                string table_name;
                AxisDescr<float> row_axis;
                AxisDescr<float> col_axis;
                if (GetNodeValue(node, "name", out table_name) && (table_name == name)
                     && GetChildAxisDescr(node, allnodes, AxisType.Row, out row_axis) && GetChildAxisDescr(node, allnodes, AxisType.Column, out col_axis))
                {
                    AxisDescr<float> page_axis;
                    // A failure here is normal; it just means the table is two-dimensional.
                    bool has_page_axis = GetChildAxisDescr(node, allnodes, AxisType.Page, out page_axis);

                    // Read the points in.

                    List<float[]> elems;
                    // Each row string must hold exactly row_axis.NElems numbers; without a page
                    // axis a page count of 1 is passed.
                    if (!GetTableRows(node, row_axis.NElems, col_axis.NElems, has_page_axis ? page_axis.NElems : 1, out elems))
                    {
                        Console.WriteLine("Failed to get rows for table parameter" + name);
                        return false;
                    }

                    string units;
                    // The xpath reaches one level deeper, so units are read from the rows element
                    // inside the table node.
                    if (!GetNodeValue(node, "rows/units", out units))
                    {
                        Console.WriteLine("Warning - no units!");
                        units = null;
                    }

                    if (has_page_axis)
                        table = new TableDescr3D<float, float>(name, units, elems, row_axis, col_axis, page_axis);
                    else
                        table = new TableDescr2D<float, float>(name, units, elems, row_axis, col_axis);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both a "Default" and a "Display" table must be present among the node's table children
        /// before the parameter is set.
        /// </summary>
        bool ProcessTable(XmlNodeList nodes, XmlNode node, TableConfigParam<float, float> p, string name)
        {
            XmlNodeList tablenodes = node.SelectNodes("table");

            TableDescr<float, float> default_table;
            if (!GetChildTableDescr(tablenodes, nodes, "Default", out default_table))
            {
                Console.WriteLine("Coulnd't find default table: " + name);
                return false;
            }
            TableDescr<float, float> display_table;
            if (!GetChildTableDescr(tablenodes, nodes, "Display", out display_table))
            {
                Console.WriteLine("Coulnd't find display table: " + name);
                return false;
            }

            return p.SetValue(display_table, default_table);
        }

        /// <summary>
        /// Reads each rows/row text as one comma-separated line. Zero rows still succeeds, with an
        /// empty list.
        /// </summary>
        bool GetTableRows(XmlNode node, int ncols, int nrows, int npages, out List<float[]> output_elems)
        {
            output_elems = new List<float[]>();

            foreach (var n in node.SelectNodes("rows/row/text()"))
            {
                var elems = ((XmlNode)n).Value.Split(new char[] { ',' });
                if (elems.Count() != ncols)
                {
                    Console.WriteLine("Couldnt convert string - invalid number of elements! ncols = " + ncols.ToString() + ", elems.count = " + elems.Count().ToString());
                    return false;
                }

                float[] out_elems = new float[ncols];
                for (int i = 0; i < ncols; i++)
                {
                    // The en-US culture is passed explicitly, so "." is always the decimal
                    // separator; commas were already removed by the split.
                    if (!float.TryParse(elems[i], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), out out_elems[i]))
                    {
                        Console.WriteLine("Invalid table element: " + elems[i]);
                        return false;
                    }
                }
                output_elems.Add(out_elems);
            }
            return true;
        }



        // Set the param value
        bool ProcessParam(XmlNodeList nodes, XmlNode node, ConfigParam p, string name)
        {
            // Thermistor and table parameters have their own node layouts and never reach the
            // generic value handling below.
            if (p is ThermConfigParam)
                return ProcessTherm(nodes, node, p as ThermConfigParam, name);
            else if (p is TableConfigParam<float, float>)
                return ProcessTable(nodes, node, p as TableConfigParam<float, float>, name);

            string value;
            if (!GetNodeValue(node, "value", out value))
            {
                // An empty value element has no text node, so empty strings and chars would
                // otherwise be reported as missing.
                if ((p is StringConfigParam) || (p is CharConfigParam))
                {
                    Console.WriteLine("Warning - no value element in parameter " + name); // Allow empty "string" and "char" params
                    return true;
                }

                Console.WriteLine("Error - no value element in parameter " + name);
                return false;
            }

            // Parsing and range checks for plain values are left to the parameter's own SetValue.
            return p.SetValue(value);

        }


        // Search the child nodes of "node" for node with a certain name and get it's value
        bool GetNodeValue(XmlNode node, string xpath, out string value)
        {
            XmlNode value_node = node.SelectSingleNode(xpath + "/text()");
            if (value_node != null)
            {
                value = value_node.Value;
                return true;
            }
            value = null;
            return false;
        }
    }

}
