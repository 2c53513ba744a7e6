/*
 * Decides whether a keyword names a catalogue page by fetching baseUrl + keyword and looking for
 * an error marker. The page counts as found when the chain allContent, mainPadding, main does not
 * yield a div with id erroPage. Contain reports this as a bool, and Path returns the full URL or
 * an empty string. Both report failure when the fetch returns no document.
 */
using System.IO;
using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Ikea
{
    class IkeaCategory : Search
    {
        static string baseUrl = string.Empty;

        static IkeaCategory()
        {
            // Built once from the jp site address. The doubled slashes stay in every URL formed
            // from it, and keywords are appended unencoded.
            baseUrl = Ikea.Site("jp") + @"//catalog//products//";
        }

        public static bool Contain(string keyword)
        {
            HtmlDoc doc = new HtmlDoc();
            Velnefen.Search.HtmlParser.HtmlDocument htmlDoc = doc.Get(baseUrl + keyword, "UTF-8");
            if (htmlDoc == null) return false;
            HtmlNode body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
            HtmlNode element = HtmlDoc.GetInner(body, "div", "id", "allContent");
            element = HtmlDoc.GetInner(element, "div", "id", "mainPadding");
            element = HtmlDoc.GetInner(element, "div", "id", "main");
            element = HtmlDoc.GetInner(element, "div", "id", "erroPage");
            if (element == null)
                return true;
            return false;
        }

        public static string Path(string keyword)
        {
            HtmlDoc doc = new HtmlDoc();
            Velnefen.Search.HtmlParser.HtmlDocument htmlDoc = doc.Get(baseUrl + keyword, "UTF-8");
            if (htmlDoc == null) return string.Empty;
            HtmlNode body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
            HtmlNode element = HtmlDoc.GetInner(body, "div", "id", "allContent");
            element = HtmlDoc.GetInner(element, "div", "id", "mainPadding");
            element = HtmlDoc.GetInner(element, "div", "id", "main");
            element = HtmlDoc.GetInner(element, "div", "id", "erroPage");
            if (element == null)
                return baseUrl + keyword;
            return string.Empty;
        }
    }
}
