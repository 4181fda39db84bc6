/*
 * Wraps a workflow node for saving and loading, together with integer indexes for the node itself,
 * the nodes it connects to, and the nodes that share its data. WriteXml writes a node element with
 * a share attribute, followed by inputs, outputs and an optional references list. ReadXml reads
 * the same layout back, creating the node from its stored type name before letting it read its own
 * content.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Dawn
    {
    public class NodeProxy : IXmlSerializable
        {
        /// <summary>
        /// An actual of -1 means the node is not a reference to another node; any other value is
        /// written as the source attribute.
        /// </summary>
        public int index = -1;
        public int actual = -1;
        public List<int> inputs = new List<int>();
        public List<int> outputs = new List<int>();
        public List<int> virtuals = new List<int>();
        public Node node;

        public NodeProxy(Node node, int index)
            {
            this.node = node;
            this.index = index;
            }

        public NodeProxy()
            {}

        public void WriteXml(XmlWriter xmlWriter)
            {
            xmlWriter.WriteStartElement("node");
            xmlWriter.WriteAttributeString("type", node.GetType().ToString());
            xmlWriter.WriteAttributeString("index", index.ToString());
            // There are three share modes: "reference" when this node points at a source, "source"
            // when other nodes point at it through virtuals, and "none" otherwise. ReadXml decides
            // what to read from the same three values.
            if (actual != -1)
                {
                xmlWriter.WriteAttributeString("share", @"reference");
                xmlWriter.WriteAttributeString("source", actual.ToString());
                }
            else if (virtuals.Count > 0)
                {
                xmlWriter.WriteAttributeString("share", "source");
                }
            else
                {
                xmlWriter.WriteAttributeString("share", "none");
                }
            node.WriteXml(xmlWriter);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("inputs");
            foreach (int input in inputs)
                {
                xmlWriter.WriteElementString("int", input.ToString());
                }
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("outputs");
            foreach (int output in outputs)
                {
                xmlWriter.WriteElementString("int", output.ToString());
                }
            xmlWriter.WriteEndElement();

            if (virtuals.Count > 0)
                {
                xmlWriter.WriteStartElement("references");
                foreach (int virt in virtuals)
                    {
                    xmlWriter.WriteElementString("int", virt.ToString());
                    }
                xmlWriter.WriteEndElement();
                }
            }


        /// <summary>
        /// Reads the attributes of the node element that follows the nodeProxy start tag, before
        /// node.ReadXml consumes that element.
        /// </summary>
        public void ReadXml(XmlReader xmlReader)
            {
            xmlReader.ReadStartElement("nodeProxy");
            string type = xmlReader.GetAttribute("type");
            index = Convert.ToInt32(xmlReader.GetAttribute("index"));
            string share = xmlReader.GetAttribute("share");
            if (share == "reference")
                {
                actual = Convert.ToInt32(xmlReader.GetAttribute("source"));
                }
            // Instantiate 'node' from stored type.
            Type nodeType = Type.GetType(type);
            // Type.GetType with the namespace-qualified name written by WriteXml looks in this
            // assembly and the core library. Anything that is not a concrete Node subclass is
            // rejected before CreateInstance, which also needs a public parameterless constructor.
            if ((nodeType == null) || nodeType.IsAbstract || !typeof(Node).IsAssignableFrom(nodeType))
                throw new XmlException(string.Format("Unknown node type '{0}'", type));
            node = (Node)Activator.CreateInstance(nodeType);
            node.ReadXml(xmlReader);

            // A node with no inputs has them written as a self-closing element, which
            // ReadStartElement alone consumes.
            bool noInputs = xmlReader.IsEmptyElement;
            xmlReader.ReadStartElement("inputs");
            while (!noInputs && xmlReader.NodeType != XmlNodeType.EndElement)
                {
                inputs.Add(xmlReader.ReadElementContentAsInt());
                }
            if (!noInputs)
                xmlReader.ReadEndElement();

            xmlReader.ReadStartElement("outputs");
            while (xmlReader.NodeType != XmlNodeType.EndElement)
                {
                outputs.Add(xmlReader.ReadElementContentAsInt());
                }
            xmlReader.ReadEndElement();

            // The references element is present only when share is "source", matching WriteXml.
            if (share == "source")
                {
                xmlReader.ReadStartElement("references");
                while (xmlReader.NodeType != XmlNodeType.EndElement)
                    {
                    virtuals.Add(xmlReader.ReadElementContentAsInt());
                    }
                xmlReader.ReadEndElement();
                }

            xmlReader.ReadEndElement();
            }


        public XmlSchema GetSchema()
            {
            return null;
            }
        }
    }
