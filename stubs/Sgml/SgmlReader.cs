// Заменитель Sgml.SgmlReader (не предоставляется ни одним реестром пакетов здесь).
// Члены — только те, что задаёт ZalreRen.NormalizeHTML2 (DocType, WhitespaceHandling, InputStream);
// остальное требует сам XmlReader, которому XmlDocument.Load передаёт чтение.
// HTML разбирает пакет HtmlAgilityPack; из его дерева пишется правильный XML с одним корнем по имени DocType.
using System.IO;
using System.Xml;
using HtmlAgilityPack;

namespace Sgml
{
    public class SgmlReader : XmlReader
    {
        private XmlTextReader inner;

        /// <summary>
        /// Имя корневого элемента результата.
        /// </summary>
        public string DocType { get; set; } = "HTML";

        public WhitespaceHandling WhitespaceHandling { get; set; } = WhitespaceHandling.All;

        /// <summary>
        /// Исходный HTML.
        /// </summary>
        public TextReader InputStream { get; set; }

        private XmlTextReader Inner
        {
            get
            {
                if (inner == null)
                {
                    var html = new HtmlDocument { OptionFixNestedTags = true };
                    html.LoadHtml(InputStream?.ReadToEnd() ?? "");

                    var sw = new StringWriter();
                    using (var writer = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    {
                        // DocType here is only the name written for the root element that wraps
                        // all parsed nodes, whereas in Sgml.SgmlReader it names the document type
                        // whose DTD drives parsing.
                        writer.WriteStartElement(DocType);
                        foreach (var node in html.DocumentNode.ChildNodes)
                            WriteNode(writer, node);
                        writer.WriteEndElement();
                    }

                    inner = new XmlTextReader(new StringReader(sw.ToString()))
                    {
                        WhitespaceHandling = WhitespaceHandling,
                        DtdProcessing = DtdProcessing.Prohibit
                    };
                }
                return inner;
            }
        }

        private static void WriteNode(XmlWriter writer, HtmlNode node)
        {
            // Only elements and text are written, so HTML comments are dropped, whereas
            // Sgml.SgmlReader returns them as Comment nodes.
            switch (node.NodeType)
            {
                case HtmlNodeType.Element:
                    writer.WriteStartElement(XmlConvert.EncodeLocalName(node.Name));
                    foreach (var attribute in node.Attributes)
                    {
                        var name = XmlConvert.EncodeLocalName(attribute.Name);
                        if (name.Contains(":") || name.StartsWith("xmlns"))
                            continue;
                        writer.WriteAttributeString(name, HtmlEntity.DeEntitize(attribute.Value ?? ""));
                    }
                    foreach (var child in node.ChildNodes)
                        WriteNode(writer, child);
                    writer.WriteEndElement();
                    break;
                case HtmlNodeType.Text:
                    writer.WriteString(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text));
                    break;
            }
        }

        public override int AttributeCount => Inner.AttributeCount;
        public override string BaseURI => Inner.BaseURI;
        public override int Depth => Inner.Depth;
        public override bool EOF => Inner.EOF;
        public override bool IsEmptyElement => Inner.IsEmptyElement;
        public override string LocalName => Inner.LocalName;
        public override string NamespaceURI => Inner.NamespaceURI;
        public override XmlNameTable NameTable => Inner.NameTable;
        public override XmlNodeType NodeType => Inner.NodeType;
        public override string Prefix => Inner.Prefix;
        public override ReadState ReadState => Inner.ReadState;
        public override string Value => Inner.Value;
        public override string GetAttribute(int i) => Inner.GetAttribute(i);
        public override string GetAttribute(string name) => Inner.GetAttribute(name);
        public override string GetAttribute(string name, string namespaceURI) => Inner.GetAttribute(name, namespaceURI);
        public override string LookupNamespace(string prefix) => Inner.LookupNamespace(prefix);
        public override bool MoveToAttribute(string name) => Inner.MoveToAttribute(name);
        public override bool MoveToAttribute(string name, string ns) => Inner.MoveToAttribute(name, ns);
        public override bool MoveToElement() => Inner.MoveToElement();
        public override bool MoveToFirstAttribute() => Inner.MoveToFirstAttribute();
        public override bool MoveToNextAttribute() => Inner.MoveToNextAttribute();
        public override bool Read() => Inner.Read();
        public override bool ReadAttributeValue() => Inner.ReadAttributeValue();
        public override void ResolveEntity() => Inner.ResolveEntity();
    }
}
