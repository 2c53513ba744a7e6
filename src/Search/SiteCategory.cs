/*
 * Wraps an XML element that describes a site category tree, as an XmlElement subclass whose
 * attributes and children are cloned from a source node. The string indexer reads attributes and
 * falls back to an empty string. SubCategory wraps each child in a fresh copy. The static Get and
 * GetByUrl methods search a category list depth first, descending through those copies.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace Velnefen.Search
{
    public class SiteCategory : XmlElement
    {
        IDictionary<string, string> _sortByTag = new Dictionary<string,string>();
        /// <summary>
        /// Prefix and namespace are passed as empty, so only the local name, attributes and
        /// children of the source carry over; the copy belongs to the same owner document.
        /// </summary>
        public SiteCategory(XmlNode ele) : base("", ele.Name, "", ele.OwnerDocument)
        {
            foreach (XmlAttribute attr in ele.Attributes) {
                Attributes.Append((XmlAttribute)attr.Clone());
            }
            foreach (XmlNode xnode in ele.ChildNodes) {
                this.AppendChild(xnode.Clone());
            }
        }

        public SiteCategory(XmlDocument xml, string name) : base("", name, "", xml) { }

        public bool needPostRsq
        {
            // True when a nonempty post attribute is set; PostData then gives its UTF-8 bytes, or
            // an empty array when the attribute is absent.
            get { return (this["post"].Length > 0); }
        }

        public byte[] PostData
        {
            get
            {
                return System.Text.Encoding.UTF8.GetBytes(this["post"]);
            }
        }

        public string this[string attr]
        {
            get
            {
                // A missing attribute reads as an empty string rather than null, which the
                // comparisons in the search methods below rely on.
                if (Attributes[attr] != null)
                    return Attributes[attr].Value;
                return string.Empty;
            }
            set
            {
                SetAttribute(attr, value);
            }
        }

        public string this[int attr]
        {
            get
            {
                if (Attributes[attr] != null)
                    return Attributes[attr].Value;
                return string.Empty;
            }
        }
        new private XmlAttributeCollection Attributes
        {
            get { return base.Attributes; }
        }
        public IDictionary<string, string> SortByTag
        {
            get { return _sortByTag; }
            // This dictionary is not stored in the XML, so copies made by SubCategory or by the
            // node constructor start with an empty one.
            set { _sortByTag = value; }
        }

        public List<SiteCategory> SubCategory
        {
            get
            {
                // Builds new copies on every access, so changes to the returned objects do not
                // reach this element's children.
                List<SiteCategory> subs = new List<SiteCategory>();
                for (XmlNode br = this.FirstChild; br != null; br = br.NextSibling) {
                    subs.Add(new SiteCategory(br));
                }
                return subs;
            }
        }
        public int Depth
        {
            get
            {
                // A leaf counts as 1, so a category with a child that has its own child gives 3.
                if (this.SubCategory.Count == 0) return 1;
                else return this.SubCategory.Select(c => c.Depth).Max() + 1;
            }
        }
        public static SiteCategory Get(IEnumerable<SiteCategory> cat, string name, string level)
        {
            SiteCategory node = null;
            foreach (var c in cat)
            {
                // Searches depth first in document order. A category whose name attribute and
                // element name both match is returned before its children are searched, and the
                // first hit in any subtree stops the loop. No hit returns null.
                if (name.Equals(c["name"]) && level.Equals(c.Name)) return c;
                if (c.ChildNodes.Count > 0) node = SiteCategory.Get(c.SubCategory, name, level);
                if (node != null) break;
            }
            return node;
        }
        public static SiteCategory Get(IEnumerable<SiteCategory> cat, string name)
        {
            SiteCategory node = null;
            foreach (var c in cat)
            {
                if (name.Equals(c["name"])) return c;
                if (c.ChildNodes.Count > 0) node = SiteCategory.Get(c.SubCategory, name);
                if (node != null) break;
            }
            return node;
        }
        public static SiteCategory GetByUrl(IEnumerable<SiteCategory> cat, string url)
        {
            SiteCategory node = null;
            foreach (var c in cat)
            {
                // Same walk as Get, but matching on the url attribute.
                if (url.Equals(c["url"]))
                {
                    return c;
                }
                else if (c.ChildNodes.Count > 0)
                {
                    node = SiteCategory.GetByUrl(c.SubCategory, url);
                }
                if (node != null)
                {
                    break;
                }
            }
            return node;
        }
    }
}
