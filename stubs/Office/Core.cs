// Stand-in for the Office host: the shared Office object library (Microsoft.Office.Core) as the add-in
// calls it. Office is a host program and is not rebuilt here; these classes keep what is put in them.
// DocumentProperties is left out on purpose: the add-in declares that interface itself.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Microsoft.Office.Core
{
    public enum MsoDocProperties
    {
        msoPropertyTypeString = 4
    }

    public enum RibbonControlSize
    {
        RibbonControlSizeRegular = 0,
        RibbonControlSizeLarge = 1
    }

    /// <summary>Chart types; names and values match Excel's enumeration of the same name.</summary>
    public enum XlChartType
    {
        xlArea = 1,
        xlLine = 4,
        xlPie = 5,
        xlBubble = 15,
        xlColumnClustered = 51,
        xlBarClustered = 57,
        xlPieExploded = 69,
        xlDoughnutExploded = 80,
        xlDoughnut = -4120,
        xlRadar = -4151
    }

    /// <summary>One custom property of a document.</summary>
    public class DocumentProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }

        /// <summary>No collection here holds a document's properties (see Document.CustomDocumentProperties): nothing to remove it from.</summary>
        public void Delete()
        {
        }
    }

    /// <summary>An XML part stored in a document.</summary>
    public class CustomXMLPart
    {
        internal List<CustomXMLPart> Store;

        internal CustomXMLPart(List<CustomXMLPart> store, string xml)
        {
            Store = store;
            XML = xml ?? string.Empty;
            if (XML.Length > 0)
            {
                var document = new XmlDocument();
                document.LoadXml(XML);
                NamespaceURI = document.DocumentElement.NamespaceURI;
            }
        }

        public string XML { get; private set; }
        internal string NamespaceURI { get; } = string.Empty;

        public void Delete()
        {
            Store?.Remove(this);
            Store = null;
        }
    }

    /// <summary>The XML parts of a document, or the ones a query selected from them.</summary>
    public class CustomXMLParts : IEnumerable
    {
        private readonly List<CustomXMLPart> store;
        private readonly string namespaceUri;

        internal CustomXMLParts() : this(new List<CustomXMLPart>(), null)
        {
        }

        private CustomXMLParts(List<CustomXMLPart> store, string namespaceUri)
        {
            this.store = store;
            this.namespaceUri = namespaceUri;
        }

        private IEnumerable<CustomXMLPart> Selected =>
            namespaceUri == null ? store : store.Where(p => p.NamespaceURI == namespaceUri);

        public CustomXMLPart Add(string XML = "", object SchemaCollection = null)
        {
            var part = new CustomXMLPart(store, XML);
            store.Add(part);
            return part;
        }

        public CustomXMLParts SelectByNamespace(string NamespaceURI) => new CustomXMLParts(store, NamespaceURI ?? string.Empty);

        public IEnumerator GetEnumerator() => Selected.ToList().GetEnumerator();
    }
}
