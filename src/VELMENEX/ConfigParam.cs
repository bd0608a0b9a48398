/*
 * Base class for named configuration parameters that are read and written as strings and written
 * out to XML. AddXMLNode builds a parameter element with name, description and type children. It
 * then lets the subclass add value-specific children through AddParamXML, attaches the element to
 * the parent, and finally calls AddParamParams. ExternallySet starts false and changes only when a
 * subclass calls WasSet.
 */
using System.Xml;

namespace VELMENEX
{
	// TYPES

	public abstract class ConfigParam
	{
        // Public Members
        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool ExternallySet { get; private set; }
        public bool Restricted { get; private set; }

        public ConfigParam(string name, string description, bool restricted)
		{
			this.Name = name;
			this.Description = description;
			this.ExternallySet = false;
            this.Restricted = restricted;
		}

        protected void WasSet(bool set)
        {
            ExternallySet = set;
        }

        public abstract string ValueAsString();
        public abstract bool   SetValue(string v);
        public abstract string ParamType();

        protected abstract void AddParamXML(XmlDocument doc, XmlNode parent);

        // Called at the end on AddXMLNode
        protected virtual void AddParamParams(XmlDocument doc, XmlNode parent) { }

        public void AddXMLNode(XmlDocument doc, XmlNode parent)
        {
            // CreateNode with the "element" node type and an empty namespace URI produces plain
            // elements with no namespace.
            XmlNode param_node = doc.CreateNode("element", "parameter", "");
            XmlNode name_node = doc.CreateNode("element", "name", "");
            XmlNode desc_node = doc.CreateNode("element", "description", "");
            XmlNode type_node = doc.CreateNode("element", "type", "");

            name_node.InnerText = this.Name;
            desc_node.InnerText = this.Description;
            type_node.InnerText = ParamType();

            param_node.AppendChild(name_node);
            param_node.AppendChild(desc_node);
            param_node.AppendChild(type_node);

            this.AddParamXML(doc, param_node);
            parent.AppendChild(param_node);

			// AddParamParams receives the parent, not param_node, so anything it adds becomes a
			// sibling that follows this parameter element.
			AddParamParams (doc, parent);
        }
        
        public abstract void ToDefault();
    }
}
