// The HTML parser that Velnefen.Search.HtmlParser names is HtmlAgilityPack's.
global using HtmlNode = HtmlAgilityPack.HtmlNode;
global using HtmlNodeCollection = HtmlAgilityPack.HtmlNodeCollection;
global using HtmlAttribute = HtmlAgilityPack.HtmlAttribute;
global using HtmlAttributeCollection = HtmlAgilityPack.HtmlAttributeCollection;
global using HtmlNodeType = HtmlAgilityPack.HtmlNodeType;

namespace Velnefen.Search.HtmlParser
{
    public class HtmlDocument : HtmlAgilityPack.HtmlDocument
    {
        // As in the library's own parser, <form> is an empty element: the elements written
        // inside a form are parsed as its siblings.
        static HtmlDocument()
        {
            HtmlNode.ElementsFlags["form"] = HtmlAgilityPack.HtmlElementFlag.CanOverlap | HtmlAgilityPack.HtmlElementFlag.Empty;
        }
    }
}
