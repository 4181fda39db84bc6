/*
 * Saves and loads a whole workflow: the version, the description, the zoom and the splitter
 * position, taken from and restored to the main form, followed by the list of node proxies.
 * ReadXml reads the elements in exactly the order WriteXml writes them and applies each value to
 * the form as soon as it is read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Dawn
    {
    public class WorkflowInfo : IXmlSerializable
        {
        public List<Dawn.NodeProxy> nodeProxyList = new List<NodeProxy>();

        /// <summary>
        /// Each proxy is wrapped in a nodeProxy element, which NodeProxy.ReadXml expects to open.
        /// The zoom uses the invariant culture so it reads back the same in any locale.
        /// </summary>
        public void WriteXml(XmlWriter xmlWriter)
            {
            xmlWriter.WriteElementString("dawnVersion", GlobalProperties.dawnVersion);                
            xmlWriter.WriteElementString("description", GlobalProperties.topLevelForm.flowDisplay.description);
            xmlWriter.WriteElementString("workflowZoom", GlobalProperties.topLevelForm.display.Zoom.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString("splitterDistance", GlobalProperties.topLevelForm.splitContainer1.SplitterDistance.ToString());

            xmlWriter.WriteStartElement("nodeProxyList");
            foreach (NodeProxy nodeProxy in nodeProxyList)
                {
                xmlWriter.WriteStartElement("nodeProxy");
                nodeProxy.WriteXml(xmlWriter);
                xmlWriter.WriteEndElement();
                }
            xmlWriter.WriteEndElement();
            }


        public void ReadXml(XmlReader xmlReader)
            {
            xmlReader.ReadStartElement("WorkflowInfo");

            // "B3.0.7" becomes "3.0.7" and then 3. Files below major version 3 are refused with a
            // FileLoadException before any form state changes.
            string dawnVersion = xmlReader.ReadElementString("dawnVersion").Substring(1);
            int mainVersion = int.Parse(dawnVersion.Split('.')[0]);

            if (mainVersion < 3)
                throw new FileLoadException();

            string description = xmlReader.ReadElementString("description");
            GlobalProperties.topLevelForm.flowDisplay.description = description;

            float zoom = float.Parse(xmlReader.ReadElementString("workflowZoom"), System.Globalization.CultureInfo.InvariantCulture);
            GlobalProperties.topLevelForm.display.Zoom = zoom;

			int position = int.Parse(xmlReader.ReadElementString("splitterDistance"));
            GlobalProperties.topLevelForm.splitContainer1.SplitterDistance = position;

            // A self-closing nodeProxyList has no end tag, so only ReadStartElement is called for
            // it.
            if (!xmlReader.IsEmptyElement)
                {
                xmlReader.ReadStartElement("nodeProxyList");
                while (xmlReader.NodeType != XmlNodeType.EndElement)
                    {
                    NodeProxy nodeProxy = new NodeProxy();
                    nodeProxy.ReadXml(xmlReader);
                    nodeProxyList.Add(nodeProxy);
                    }
                xmlReader.ReadEndElement();
                }
            else
                {
                xmlReader.ReadStartElement("nodeProxyList");
                }

            xmlReader.ReadEndElement();
            }

         
        public XmlSchema GetSchema()
            {
            return null;
            }
        }
    }
