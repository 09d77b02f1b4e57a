/*
 * Flattens a simple XML document into a map from element name to the text values found under that
 * name, in document order, with duplicates kept. Read fills the map from a URL or path, and
 * OnLabel stores each value; subclasses can override it. Get, GetLabel and HasLabel query the
 * result afterwards. Labels accumulate across calls to Read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using HtmlAgilityPack;

namespace ObvaTo
{
    public class SimpleXmlParser
    {
        public string last_error;
        public Dictionary<string, ArrayList> labels = new Dictionary<string, ArrayList>();

        /// <summary>
        /// Returns the first value stored for key, or null when the key was never seen.
        /// </summary>
        public string Get(string key)
        {
            if (this.HasLabel(key))
            {
                foreach (string value in labels[key])
                    return value;
            }
            return null;
        }

        public ArrayList GetLabel(string key)
        {
            if (HasLabel(key))
                return labels[key];
            return null;
        }

        public bool HasLabel(string key)
        {
            return labels.ContainsKey(key);
        }

        /// <summary>
        /// Returns 0 on success, including when the root is not named main_label and nothing is
        /// read. Returns -1 on any error, with the message left in last_error; values read before
        /// the error stay in labels.
        /// </summary>
        public int Read(string url, string main_label)
        {
            XmlTextReader xmlreader = null;
            int val = 0;
            try
            {
                xmlreader = new XmlTextReader(url);
                xmlreader.XmlResolver = null;
                xmlreader.MoveToContent();
                string element_name = "";
                if ((xmlreader.NodeType == XmlNodeType.Element) &&
                        (xmlreader.Name == main_label))
                {
                    while (xmlreader.Read())
                    {
                        // Text goes to the most recently opened element, so in <a>x<b>y</b>z</a>
                        // both y and z land under b. Attributes, whitespace and CDATA nodes are
                        // not recorded.
                        if (xmlreader.NodeType == XmlNodeType.Element)
                        {
                            element_name = xmlreader.Name;
                        }
                        else
                        {
                            if ((xmlreader.NodeType == XmlNodeType.Text) && (xmlreader.HasValue))
                                OnLabel(element_name, xmlreader.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.last_error = ex.Message;
                val = -1;
            }
            finally
            {
                if (xmlreader != null)
                    xmlreader.Close();
            }
            return val;
        }

        protected virtual void OnLabel(string elementName, string value)
        {
            if (!labels.ContainsKey(elementName))
                labels.Add(elementName, new ArrayList());
            labels[elementName].Add(value);
        }
    }
}
