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
    }
}
