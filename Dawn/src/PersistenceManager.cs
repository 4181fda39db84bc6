using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using Altevan.ImageObjects;

namespace Dawn
{
    /// <summary>
    /// Converts a node graph to and from an XML workflow file. In memory nodes refer to each other
    /// by object; in the file they refer to each other by their position in the node list.
    /// </summary>
    public static class PersistenceManager
    {
        /// <summary>
        /// Both flags are overwritten by every SerializeNodeList and DeserializeNodeList call, so
        /// they hold the argument of the most recent call.
        /// </summary>
        public static bool saveImageData = true;
        public static bool restoreImageData = true;

        /// <summary>
        /// Linear search, so building the file is quadratic in node count. Returns -1 for a node
        /// not in the list, including a null output node.
        /// </summary>
        private static int FindIndex(List<NodeProxy> nodeProxyList, Node node)
        {
            foreach (NodeProxy nodeProxy in nodeProxyList)
            {
                if (nodeProxy.node == node)
                {
                    return nodeProxy.index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null for -1 or any index not in the list, so a -1 written on save loads back as
        /// a missing link.
        /// </summary>
        private static Node FindNode(List<NodeProxy> nodeProxyList, int index)
        {
            foreach (NodeProxy nodeProxy in nodeProxyList)
            {
                if (nodeProxy.index == index)
                {
                    return nodeProxy.node;
                }
            }
            return null;
        }

        public static void SerializeNodeList(List<Node> nodeList, string fileName, bool saveImageData)
            /* Serializes the node list into the given file. Note that many nodes can
             * point to DataNode types, so we need to persist all the nodes that a node 
             * points to separately. This involves taking a node (which contains 
             * pointers that can't be serialized) and turning it into a NodeProxy object 
             * (that contains an integer reference).
             */
        {
            PersistenceManager.saveImageData = saveImageData;

            WorkflowInfo workflowInfo = new WorkflowInfo();
            // Proxy index equals the node's position in nodeList, which is also its position in
            // the list returned on load.
            int index = 0;
            foreach (Node node in nodeList)
            {
                workflowInfo.nodeProxyList.Add(new NodeProxy(node, index++));
            }

            // Links are resolved in a second pass because every proxy must exist before any node
            // can be turned into an index.
            foreach (NodeProxy nodeProxy in workflowInfo.nodeProxyList)
            {
                foreach (Node node in nodeProxy.node.InputNodes)
                {
                    nodeProxy.inputs.Add(FindIndex(workflowInfo.nodeProxyList, node));
                }

                // Exactly one entry is always written, -1 when there is no output.
                // DeserializeNodeList reads outputs[0] and depends on this.
                nodeProxy.outputs.Add(FindIndex(workflowInfo.nodeProxyList, nodeProxy.node.OutputNode));

                if (nodeProxy.node is DataNode)
                {DataNode dataNode = ((DataNode) nodeProxy.node);
                    // A virtual node stores only its actual node; a non-virtual node stores its
                    // virtual nodes. On load, actual != -1 is what marks a node as virtual, so an
                    // actual node outside nodeList loads back as non-virtual.
                    if (dataNode.isVirtual)
                    {
                        nodeProxy.actual = FindIndex(workflowInfo.nodeProxyList, dataNode.actualNode);
                    }
                    else
                    {
                        foreach (DataNode node in dataNode.virtualNodes)
                        {
                            nodeProxy.virtuals.Add(FindIndex(workflowInfo.nodeProxyList, node));
                        }
                    }
                }
            }

            // FileMode.Create truncates any existing file.
            using (var workflowFile = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
            {
                var serializer = new XmlSerializer(typeof(WorkflowInfo));
                serializer.Serialize(workflowFile, workflowInfo);
                // Closing here flushes the serializer output and releases the file so XmlDocument
                // can open it again below.
                workflowFile.Close();

                // The file is reloaded so the hashed text comes from XmlDocument.Save to a
                // StringWriter, the same path the loader uses. Both sides then hash identical
                // text.
                XmlDocument myDoc = new XmlDocument();
                myDoc.Load(fileName);
            
                // Save the unsigned document to a StringBuilder
                StringBuilder sb = new StringBuilder(null);
                System.IO.StringWriter stringWriter = new System.IO.StringWriter(sb);
                myDoc.Save(stringWriter);

                string dataBuffer = sb.ToString();
                // The hash is taken before the checksum attribute is added. The loader removes the
                // attribute before hashing to reproduce this text.
                string hashValue = ComputeChecksum(dataBuffer);

                // Places the hash value into the XML document in an attribute called checksum
                XmlElement myDocumentElement = myDoc.DocumentElement;
                XmlAttribute checksumAttribute = myDoc.CreateAttribute("checksum");
                checksumAttribute.Value = hashValue;
                myDocumentElement.SetAttributeNode(checksumAttribute);

                // Saves to the file system. The checksum is stored as part of the XML
                myDoc.Save(fileName);
            }
        }

        public static List<Node> DeserializeNodeList(string fileName, bool restoreImageData)  
            /* Deserializes the given file into a list of nodes */
        {
            PersistenceManager.restoreImageData = restoreImageData;

            XmlDocument myDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // while loading.
            myDoc.XmlResolver = null;
            myDoc.Load(fileName);

            XmlElement myDocumentElement = myDoc.DocumentElement;
            string checksum = myDocumentElement.GetAttribute("checksum");

            // Must come before hashing, otherwise the text differs from what was hashed on save.
            myDocumentElement.RemoveAttribute("checksum");

            StringBuilder sb = new StringBuilder(null);
            System.IO.StringWriter stringWriter = new System.IO.StringWriter(sb);
            myDoc.Save(stringWriter);

            string dataBuffer = sb.ToString();
            string hashValue = ComputeChecksum(dataBuffer);
            // A mismatch is reported to the user but does not stop the load.
            if (hashValue != checksum)
            {
                MessageBox.Show("Invalid checksum");
            }

            var serializer = new XmlSerializer(typeof(WorkflowInfo));
            WorkflowInfo workflowInfo = null;
            // The file is parsed a second time, by XmlSerializer. It skips the unknown checksum
            // attribute by default.
            using (var workflowFile = new System.IO.FileStream(fileName, System.IO.FileMode.Open))
            {
                workflowInfo = (WorkflowInfo)serializer.Deserialize(workflowFile);
                workflowFile.Close();
            }

            // List order matches the saved indices, so index n in the file is nodeList[n].
            List <Node> nodeList = new List<Node>();

            // Create (deserialize) the list of node objects from the proxies
            foreach (NodeProxy nodeProxy in workflowInfo.nodeProxyList)
            {
                nodeList.Add(nodeProxy.node);
            }

            // Create tree of nodes using input and output node lists. Algorithm is
            // messy to save space, but essentially this finds the matching node for each
            // nodeproxy pointer.
            foreach (NodeProxy nodeProxy in workflowInfo.nodeProxyList)
            {
                foreach (int index in nodeProxy.inputs)
                {
                    nodeProxy.node.AddInputNode(Dawn.PersistenceManager.FindNode(workflowInfo.nodeProxyList, index));
                }
                // A file whose outputs list is empty throws ArgumentOutOfRangeException here.
                nodeProxy.node.OutputNode = Dawn.PersistenceManager.FindNode(workflowInfo.nodeProxyList, nodeProxy.outputs[0]);

                if (nodeProxy.node is DataNode)
                {DataNode dataNode = (DataNode) (nodeProxy.node);
                    // Only a non -1 actual sets isVirtual; otherwise it keeps whatever value the
                    // node was constructed with.
                    if (nodeProxy.actual != -1)
                    {
                        dataNode.isVirtual = true;
                        // "as" yields null if the index points at a node that is not a DataNode.
                        dataNode.actualNode = Dawn.PersistenceManager.FindNode(workflowInfo.nodeProxyList, nodeProxy.actual) as DataNode;
                    }
                    else
                    {
                        foreach (int index in nodeProxy.virtuals)
                        {
                            dataNode.virtualNodes.Add(Dawn.PersistenceManager.FindNode(workflowInfo.nodeProxyList, index) as DataNode);
                        }
                    }
                }
            }

            return nodeList;
        }

        /// <summary>
        /// MD5 of the UTF-8 bytes, Base64 encoded: 16 bytes give a 24 character string. Save and
        /// load must append the same suffix. Changing the suffix or the encoding makes every
        /// existing file fail the check.
        /// </summary>
        static string ComputeChecksum(string dataBuffer)
        {
            System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create();

            byte[] hashedBytes;
            System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
            hashedBytes = md5Hasher.ComputeHash(encoder.GetBytes(dataBuffer + "<?xml version=\"1.0\"?>"));

            return Convert.ToBase64String(hashedBytes);
        }
    }
}
