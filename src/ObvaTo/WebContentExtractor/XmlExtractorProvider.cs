/*
 * Adapts XPath over an XML string to the extractor's IDocument, ISelection and INode interfaces.
 * Parse must run first; it builds the document and a namespace manager that every selection and
 * node shares, so expressions anywhere in the tree can use the root element's prefixes. Select
 * returns a selection that callers step through with MoveNext. Each match is read from Current as
 * a node that can run relative Select calls or give its string Value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

using Hyena;

using ObvaTo.WebContentExtractor;


namespace ObvaTo.WebContentExtractor
{  
    internal class XmlExtractorDocument: IDocument, INode
    {
        private XPathDocument doc;
        private XmlNamespaceManager nsman;
        
        /// <summary>
        /// Always returns true; malformed input makes XPathDocument throw instead. The resolver is
        /// off so no external resources are loaded while parsing.
        /// </summary>
        public bool Parse (string data)
        {
            XmlTextReader xmlreader = new XmlTextReader (new StringReader (data));
            xmlreader.XmlResolver = null;
            doc = new XPathDocument (xmlreader);
            nsman = new XmlNamespaceManager (xmlreader.NameTable);
            
            XPathNavigator navigator = doc.CreateNavigator ();
            navigator.MoveToChild (XPathNodeType.Element);

            // Only namespaces declared on the root element itself are registered. A default
            // namespace, with an empty key, is also added under the prefix "_", because an
            // unprefixed XPath 1.0 name never matches a namespaced element; "_:movie" reaches it
            // instead.
            IDictionary<string, string> prefixes = navigator.GetNamespacesInScope (XmlNamespaceScope.Local);
            foreach (KeyValuePair<string, string> kv in prefixes) {
                nsman.AddNamespace (kv.Key, kv.Value);

                if (kv.Key == string.Empty)
                    nsman.AddNamespace ("_", kv.Value);
            }

            return true;
        }
        
        public ISelection Select (string expression)
        {
            XPathNavigator navigator = doc.CreateNavigator ();
            return new XmlExtractorSelection (
                    navigator.Select (expression, nsman), nsman);
        }


        /// <summary>
        /// String value of the document's first child, normally the root element: all its
        /// descendant text joined, e.g. "ab" for &lt;r&gt;&lt;x&gt;a&lt;/x&gt;b&lt;/r&gt;.
        /// </summary>
        public string Value {
          get {
            XPathNavigator navigator = doc.CreateNavigator ();
            navigator.MoveToFirstChild ();
            return navigator.Value;
            }
        }
    }
    
    internal class XmlExtractorSelection: ISelection
    {
        private XPathNodeIterator data;
        private XmlNamespaceManager nsman;
        
        public XmlExtractorSelection(XPathNodeIterator data, XmlNamespaceManager nsman)
        {
            this.data = data;
            this.nsman = nsman;
        }
        
        public INode Current {
            get { return new XmlExtractorNode (data.Current, nsman); }
        }
        
        /// <summary>
        /// Total number of matches, whatever position MoveNext has reached.
        /// </summary>
        public int Count {
            get { return data.Count; }
        }
        
        public bool MoveNext ()
        {
            return data.MoveNext ();
        }
    }
    
    internal class XmlExtractorNode: INode
    {
        private XPathNavigator node;
        private XmlNamespaceManager nsman;
        
        public XmlExtractorNode(XPathNavigator node, XmlNamespaceManager nsman)
        {
            this.node = node;
            this.nsman = nsman;
        }
        
        public ISelection Select (string expression)
        {
            // Evaluates on a copy, so the navigator this node holds keeps its position.
            XPathNavigator newnavigator = node.Clone ().CreateNavigator ();
            return new XmlExtractorSelection (
                        newnavigator.Select (expression, nsman), nsman);
        }
        
        public string Value {
            get { 
                return node.Value; 
            }
        }
    }
}
