using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace LorlaRex
{
    class XPathUtils
    {
        static void Main()
        {
            string xml =
                @"
<root>
  <foo />
  <foo>
     <bar attr='value'/>
     <bar other='va' />
  </foo>
  <foo><bar /></foo>
</root>";

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            //pull out that one with the value
            XmlNode node = doc.SelectSingleNode("//@attr");
            //now let's find its path
            Console.WriteLine(FindXPath(node));


            // Test in the other direction to convince ourselves that this XPath really finds the node when evaluated
            Console.WriteLine(doc.SelectSingleNode(FindXPath(node)) == node);
        }

        /// <summary>
        /// Finds the XPath to the given node, by examining parents etc.
        /// </summary>
        public static string FindXPath(XmlNode node)
        {
            // The path is built from the leaf upward by prepending. In the sample, attr gives
            // "/root[1]/foo[2]/bar[1]/@attr".
            StringBuilder builder = new StringBuilder();
            while (node != null)
            {
                switch (node.NodeType)
                {
                    case XmlNodeType.Attribute:
                        builder.Insert(0, "/@" + node.Name);
                        node = ((XmlAttribute)node).OwnerElement;
                        break;
                    case XmlNodeType.Element:
                        int index = FindElementIndex((XmlElement)node);
                        builder.Insert(0, "/" + node.Name + "[" + index + "]");
                        node = node.ParentNode;
                        break;
                    case XmlNodeType.Document:
                        return builder.ToString();
                    default:
                        throw new ArgumentException("Only elements and attributes are supported");
                }
            }
            // This is reached when walking parents hits null before a Document node.
            throw new ArgumentException("Node was not in a document");
        }

        /// <summary>
        /// Finds the index of the given element relative to its siblings with the same name.
        /// </summary>
        public static int FindElementIndex(XmlElement element)
        {
            // The index is 1-based as in XPath and counts only element siblings with the same
            // name. The document element is always 1.
            XmlNode parentNode = element.ParentNode;
            if (parentNode is XmlDocument)
            {
                return 1;
            }
            XmlElement parent = (XmlElement)parentNode;
            int index = 1;
            foreach (XmlNode candidate in parent.ChildNodes)
            {
                if (candidate is XmlElement && candidate.Name == element.Name)
                {
                    if (candidate == element)
                    {
                        return index;
                    }
                    index++;
                }
            }
            throw new ArgumentException("Couldn't find element within parent");
        }

        /// <summary>
        ///  One-based node position.
        /// </summary>
        public static Int32 GetNodePosition(XmlNode child)
        {
           // Every child node counts, including text and comments, to match node()[n] in
           // GetXPathToNode.
           for (int i = 0; i < child.ParentNode.ChildNodes.Count; i++) 
           {
              if (child.ParentNode.ChildNodes[i] == child)
              {
                 return i + 1;
              }
           }

           throw new InvalidOperationException("Child node somehow not found in its parent's ChildNodes property.");                        
        }

        /// <summary>
        /// Gets XPath to node
        /// </summary>
        public static string GetXPathToNode(XmlNode node)
        {

            if (node.NodeType == XmlNodeType.Attribute)
            {
                // attributes have an OwnerElement, not a ParentNode; also they have  
                // to be matched by name, not found by position 
                return String.Format("{0}/@{1}", GetXPathToNode(((XmlAttribute)node).OwnerElement), node.Name);
            }
            // Returning "" at the document makes every path start with "/", for example
            // "/node()[1]/node()[2]".
            if (node.ParentNode == null)
            {
                // the only node with no parent is the root node, which has no path
                return "";
            }

            //This should select xpath to node in the document
            return string.Format("{0}/node()[{1}]",GetXPathToNode(node.ParentNode),  GetNodePosition(node));
        }

        public static void LoadSettings(IList<SOLTATROParameter> parameters, XPathNavigator nav) 
        {
            // Cloned so moving through attributes leaves the caller's navigator in place.
            XPathNavigator workNav  = nav.Clone();
            string xPath = workNav.Name;
            parameters.Add(new SOLTATROParameter(xPath, workNav.Value));
            if (workNav.MoveToFirstAttribute()) 
            { 
                do 
                { 
                    parameters.Add(new SOLTATROParameter(xPath + "/@" +workNav.Name, workNav.Value)); 
                } 
                while (workNav.MoveToNextAttribute()); 
            }      
        }


        public static XmlNode MakeXPath(XmlDocument doc, string xpath)
        {
            return MakeXPath(doc, doc, xpath);
        }

        private static XmlNode MakeXPath(XmlDocument doc, XmlNode parent, string xpath)
        {
            // grab the next node name in the xpath; or return parent if empty
            string[] partsOfXPath = xpath.Trim('/').Split('/');
            string nextNodeInXPath = partsOfXPath.First();
            if (string.IsNullOrEmpty(nextNodeInXPath))
                return parent;

            //check if attribute
            if (nextNodeInXPath.StartsWith("@"))
            {
                // An attribute ends the path; any segments after it are ignored.
                XmlAttribute attr = doc.CreateAttribute(nextNodeInXPath.Substring(1));
                parent.Attributes.Append(attr);
                return attr;
            }

            // get or create the node from the name
            XmlNode node = parent.SelectSingleNode(nextNodeInXPath);
            if (node == null)
                node = parent.AppendChild(doc.CreateElement(nextNodeInXPath));

            // rejoin the remainder of the array as an xpath expression and recurse
            string rest = String.Join("/", partsOfXPath.Skip(1).ToArray());
            return MakeXPath(doc, node, rest);
        }

    }
}
