/*
 * Classes implementing ITranslator over public web translation services, plus a Translator class
 * that routes each request among them by priority. Each service class answers ICanTrans for its
 * own language pairs, counts its calls in Counter and may return an empty string, which Translator
 * treats as a failure. Translator keeps a static list of the Fresheye, Baidu and Babylon instances
 * that pass their Accessibility check when the class is first used. Before each request it sorts
 * that list by Priority, takes the first non-empty result, and sends a service to the back after a
 * failure or after more than 300 calls. The Google class can also post a whole article as a
 * multipart form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;
using Json;
using System.Collections;
using System.Web;
using Velnefen.IO;

namespace Velnefen.Search.Translation
{
    public class Google : ITranslator
    {
        /// <summary>
        /// Shared by this instance's requests for JSON.
        /// </summary>
        private Velnefen.Net.HtmlDoc html = new Velnefen.Net.HtmlDoc();

        public string Name
        {
            get { return "Google"; }
        }

        /// <summary>
        /// Cuts a sentence longer than 80 characters at its last space at or before index 80 and
        /// repeats on the rest. For 100 characters with that space at 60, it gives 60 characters,
        /// then the remaining 40, which start with the space. An exception ends the cutting and the
        /// rest goes in as one piece.
        /// </summary>
        private string[] GetShortSentences(string sentence)
        {
            List<string> retval = new List<string>();
            try
            {
                retval.Clear();

                while (sentence.Length > 80)
                {
                    // When the only such space is at index 0, the whole remainder becomes one
                    // piece.
                    string sen = sentence.LastIndexOf(" ", Math.Min(80, sentence.Length)) == 0 ?
                        sentence : sentence.Substring(0, sentence.LastIndexOf(" ", Math.Min(80, sentence.Length)));
                    sentence = sentence.Remove(0, sen.Length);
                    retval.Add(sen);
                }
            }
            catch (Exception)
            {
            }
            // The remainder is always added, so a sentence of 80 characters or fewer comes back as
            // a single element.
            retval.Add(sentence);

            return retval.ToArray();
        }

        /// <summary>
        /// Posts a multipart body made of the given header, the article and a closing boundary, and
        /// parses the reply as HTML. Any exception on the way returns null.
        /// </summary>
        private HtmlDocument PostMimeArticle(
            string url, string encoding, string boundary, 
            string postHeader, string article)
        {
            HtmlDocument doc = null;

            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Method = "POST";
                req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31";
                req.Accept = "*/*";
                // 60000 * 10 = 600000 ms, ten minutes.
                req.Timeout = 60000 * 10;
                req.KeepAlive = true;

                //We don't do redirects with POST requests.
                req.AllowAutoRedirect = false;

                string str;
                str = string.Empty;
                // The closing boundary ends with two dashes after the boundary text, as multipart
                // requires.
                str += "\r\n--" + boundary + "--\r\n";

                byte[] header = System.Text.Encoding.UTF8.GetBytes(postHeader);
                byte[] footer = System.Text.Encoding.UTF8.GetBytes(str);
                byte[] articleBinary = null;

                System.IO.Stream oDataStream = new System.IO.MemoryStream(System.Text.Encoding.GetEncoding(encoding).GetBytes(article));
                using (System.IO.BinaryReader r = new System.IO.BinaryReader(oDataStream, System.Text.Encoding.GetEncoding(encoding)))
                {
                    // The article is turned into bytes of the given encoding, which the form
                    // declares in its "ie" field, and the raw bytes are read back.
                    articleBinary = r.ReadBytes((int)r.BaseStream.Length);
                }


                // ContentLength must equal the sum of the three writes below; header and footer
                // are UTF-8, and the article uses the given encoding.
                req.ContentLength = header.Length + articleBinary.Length + footer.Length;

                //Write the two headers, sandwiching the file.
                req.GetRequestStream().Write(header, 0, header.Length);
                req.GetRequestStream().Write(articleBinary, 0, articleBinary.Length);
                req.GetRequestStream().Write(footer, 0, footer.Length);

                using (System.Net.WebResponse resp = req.GetResponse())
                using (System.IO.Stream dataStream = resp.GetResponseStream())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(dataStream, System.Text.Encoding.GetEncoding(encoding)))
                {
                    string responseFromServer
                        = reader.ReadToEnd();

                    resp.Close();

                    doc = new global::Velnefen.Search.HtmlParser.HtmlDocument();
                    // Tabs and line breaks are removed before parsing, so the text read from the
                    // pre element comes back without them.
                    responseFromServer = responseFromServer.Replace("\t", "");
                    responseFromServer = responseFromServer.Replace("\r\n", "");
                    doc.LoadHtml(responseFromServer);

                }
            }
            catch (Exception)
            {
            }

            return doc;
        }

        public string TranslateText(string input, string from, string to)
        {
            string retval = string.Empty;

            // Empty or blank input returns at once, with no request and no count.
            if (input.Trim().Length == 0)
            {
                return retval;
            }

            // An empty result is retried once with the same encoding; Counter rises once per call
            // whatever the outcome.
            retval = TranslateText(input, from, to, "UTF-8");

            if (retval.Length == 0)
            {
                retval = TranslateText(input, from, to, "UTF-8");
            }

            ++Counter;

            return retval;
        }

        public string TranslateText(string input, string from, string to, string encoding)
        {
            // The punctuation used for splitting is dropped from the output, and each piece is cut
            // further by GetShortSentences, one request per cut.
            string[] break_str = input.Split(
                new string[] { ".", "?", "!", ";", "\n", "。", "、", "！", "？" },
                StringSplitOptions.RemoveEmptyEntries);

            string retval = string.Empty;
            foreach (string line in break_str)
            {
                foreach (string gsline in GetShortSentences(line))
                {
                    // from fills sl; to fills both tl and hl.
                    string url = string.Format(
                        "http://translate.google.co.jp/translate_a/t?client=t&text={0}&hl={2}&sl={1}&tl={2}&ie=UTF-8&oe=UTF-8&multires=1&otf=1&ssel=0&tsel=0&sc=1"
                        , Velnefen.Net.HtmlDoc.Encode(gsline),
                            from, to);

                    string json = html.GetJavascript(url, encoding);

                    IDictionary<string, object> data = JsonParser.FromJson(json);
                    // The answer must hold a list under array0 whose first item is a list of
                    // segments; the first item of each segment is a translated string, and these
                    // are concatenated.
                    if (data.ContainsKey("array0") && data["array0"] is List<object>)
                    {
                        object first_array = (data["array0"] as List<object>)[0];
                        if (first_array is List<object>)
                        {
                            foreach (object arrays in first_array as List<object>)
                            {
                                object trans = (arrays as List<object>)[0];
                                retval += trans as string;
                            }
                        }
                    }
                }
                // A full-width space follows each translated piece, so "A. B" gives the
                // translation of "A", a space, the translation of " B", and another space.
                retval += "　";
            }

            // A result of nothing but spaces becomes empty, which the caller takes as failure.
            if (retval.Replace("　", "").Trim().Length == 0)
            {
                return string.Empty;
            }

            return retval;
        }

        public string TranslateArticle(string input, string from, string to, string encoding)
        {
            // Returns the text of the first pre element of the reply, or empty when the post fails
            // or no pre element exists.
            string url = "http://translate.googleusercontent.com/translate_f";

            string random_code = Velnefen.Net.HtmlDoc.GenerateSecretPass(16);
            // The boundary separates the form parts and must not appear in the article; a random
            // suffix keeps such a match unlikely.
            string boundary = "----WebKitFormBoundary" + random_code;

            string header = string.Empty;

            header += "--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"sl\" \r\n\r\n";
            header += from;

            header += "\r\n--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"tl\" \r\n\r\n";
            header += to;

            header += "\r\n--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"js\" \r\n\r\n";
            header += "n";

            header += "\r\n--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"prev\" \r\n\r\n";
            header += "_t";

            header += "\r\n--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"hl\" \r\n\r\n";
            header += "ja";

            header += "\r\n--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"ie\" \r\n\r\n";
            // The same encoding name is used by PostMimeArticle to turn the article into bytes and
            // to read the reply.
            header += encoding.ToUpper();

            header += "\r\n--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"eotf\" \r\n\r\n";
            header += "1";


            header += "\r\n--" + boundary + "\r\n";
            // The text field is sent empty; the article travels in the file part that follows.
            header += "Content-Disposition: form-data; name=\"text\" \r\n\r\n";

            header += "\r\n--" + boundary + "\r\n";
            header += "Content-Disposition: form-data; name=\"file\"; filename=\"translate.txt\"\r\n";
            header += "Content-Type: text/plain\r\n\r\n";

            HtmlDocument doc = PostMimeArticle(url, encoding, boundary, header, input);

            if (doc != null && doc.DocumentNode != null && doc.DocumentNode.SelectSingleNode(".//pre") != null)
            {
                HtmlNode pre = doc.DocumentNode.SelectSingleNode(".//pre");
                return pre.InnerText;
            }

            return string.Empty;
        }

        /// <summary>
        /// Both fields are static, so Counter and Priority are shared by every Google instance.
        /// </summary>
        static int counter = 0;

        /// <summary>
        /// 翻訳機能優先順位
        /// </summary>
        static int priority = 0;

        /// <summary>
        /// 翻訳機能優先順位を取得、をセットする
        /// </summary>
        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        /// <summary>
        /// Counter値を取得する
        /// </summary>
        public int Counter
        {
            get { return counter; }
            set { counter = value; }
        }

        public bool ICanTrans(string from, string to)
        {
            // Fourteen directed pairs, each with English or Japanese on at least one side; any
            // other pair, including a language with itself, is refused.
            if (
                // 日本語 -> 英語
                (from == "ja" && to == "en") ||
                (from == "en" && to == "ja") ||
                // 独語 -> 英語
                (from == "de" && to == "en") ||
                (from == "de" && to == "ja") ||
                (from == "en" && to == "de") ||
                (from == "ja" && to == "de") ||
                // 仏語 -> 英語
                (from == "fr" && to == "en") ||
                (from == "fr" && to == "ja") ||
                (from == "en" && to == "fr") ||
                (from == "ja" && to == "fr") ||
                // 伊語 -> 英語
                (from == "it" && to == "en") ||
                (from == "it" && to == "ja") ||
                (from == "en" && to == "it") ||
                (from == "ja" && to == "it")
               )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 重複実行禁止用のロック変数
        /// </summary>
        static object _lock = new object();

        public bool Accessibility
        {
            // Each read sends a request and is true only for a 200 OK answer.
            get { return Velnefen.Net.HtmlDoc.GetStatusCode("http://" + Domain) == System.Net.HttpStatusCode.OK; }
        }

        private string _domain = string.Empty;
        
        /// <summary>
        /// 翻訳サイトのドメインを取得、をセットする
        /// </summary>
        public string Domain
        {
            get { return _domain; }
            protected set { _domain = value; }
        }

        public Google()
        {
            Domain = "translate.google.co.jp";
        }
    }

    /// <summary>
    /// Japanese and English through the form of mt.fresheye.com, in Shift_JIS.
    /// </summary>
    public class Fresheye : ITranslator
    {
        /// <summary>
        /// Unlike the Google class, Priority and Counter here belong to the instance.
        /// </summary>
        private Velnefen.Net.HtmlDoc html = new Velnefen.Net.HtmlDoc();

        public string Name { get { return "Fresheye"; } }
        public int Priority { get; set; }
        public int Counter { get; set; }
        public string Domain { get { return "mt.fresheye.com"; } }

        public bool Accessibility
        {
            get { return Velnefen.Net.HtmlDoc.GetStatusCode("http://" + Domain) == System.Net.HttpStatusCode.OK; }
        }

        public bool ICanTrans(string from, string to)
        {
            return (from == "ja" && to == "en") || (from == "en" && to == "ja");
        }

        /// <summary>
        /// Posts gen_text with e=EJ (English to Japanese) or JE and reads the textarea gen_text2 of
        /// the answer; empty where the service fails.
        /// </summary>
        public string TranslateText(string input, string from, string to)
        {
            ++Counter;
            // The input is URL-encoded as Shift_JIS; only from is read, with en giving EJ and any
            // other value JE.
            string body = "gen_text=" + HttpUtility.UrlEncode(input, Velnefen.Net.HtmlDoc.GetEncoding("Shift_JIS"))
                + "&e=" + (from == "en" ? "EJ" : "JE");
            HtmlDocument doc = html.GetByPost("http://" + Domain + "/ft_result.cgi", string.Empty, body, "Shift_JIS");
            // A failed post leaves doc null and the result empty.
            HtmlNode result = doc == null ? null : doc.DocumentNode.SelectSingleNode("//textarea[@name='gen_text2']");
            return result == null ? string.Empty : Velnefen.Net.HtmlDoc.Decode(result.InnerText).Trim();
        }
    }

    /// <summary>
    /// Japanese, English and Chinese through the transapi of fanyi.baidu.com (Japanese is "jp" there).
    /// </summary>
    public class Baidu : ITranslator
    {
        private Velnefen.Net.HtmlDoc html = new Velnefen.Net.HtmlDoc();
        /// <summary>
        /// Maps the caller's language codes to the service's codes; only Japanese differs.
        /// </summary>
        private static readonly Dictionary<string, string> codes = new Dictionary<string, string> { { "ja", "jp" }, { "en", "en" }, { "zh", "zh" } };

        public string Name { get { return "Baidu"; } }
        public int Priority { get; set; }
        public int Counter { get; set; }
        public string Domain { get { return "fanyi.baidu.com"; } }

        public bool Accessibility
        {
            get { return Velnefen.Net.HtmlDoc.GetStatusCode("http://" + Domain) == System.Net.HttpStatusCode.OK; }
        }

        public bool ICanTrans(string from, string to)
        {
            // Any two different languages among the three, six pairs in all.
            return from != to && codes.ContainsKey(from) && codes.ContainsKey(to);
        }

        /// <summary>
        /// Posts from, to and query; the answer is JSON whose data entries each hold a translated
        /// line in dst. Empty where the service fails.
        /// </summary>
        public string TranslateText(string input, string from, string to)
        {
            ++Counter;
            try
            {
                // An unsupported language makes codes throw KeyNotFoundException, which the catch
                // turns into an empty result, as it does for any failed request or unexpected
                // JSON.
                string body = string.Format("from={0}&to={1}&query={2}", codes[from], codes[to], Velnefen.Net.HtmlDoc.Encode(input));
                HtmlDocument doc = html.GetByPost("http://" + Domain + "/transapi", string.Empty, body);
                IDictionary<string, object> json = JsonParser.FromJson(doc.DocumentNode.InnerText);
                // Each dst value is joined with a newline: entries "A" and "B" give "A\nB".
                return string.Join("\n", (json["data"] as List<object>).Select(d => (d as IDictionary<string, object>)["dst"]));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Japanese and English through the JSONP service of translation.babylon.com, whose languages
    /// are numbers.
    /// </summary>
    public class Babylon : ITranslator
    {
        private Velnefen.Net.HtmlDoc html = new Velnefen.Net.HtmlDoc();
        /// <summary>
        /// Only English and Japanese; the values are sent as langpair from|to, with %7C as the
        /// encoded vertical bar.
        /// </summary>
        private static readonly Dictionary<string, int> codes = new Dictionary<string, int> { { "en", 0 }, { "ja", 8 } };

        public string Name { get { return "Babylon"; } }
        public int Priority { get; set; }
        public int Counter { get; set; }
        public string Domain { get { return "translation.babylon.com"; } }

        public bool Accessibility
        {
            get { return Velnefen.Net.HtmlDoc.GetStatusCode("http://" + Domain) == System.Net.HttpStatusCode.OK; }
        }

        public bool ICanTrans(string from, string to)
        {
            return from != to && codes.ContainsKey(from) && codes.ContainsKey(to);
        }

        /// <summary>
        /// The answer is ret({"translatedText":...}); empty where the service fails.
        /// </summary>
        public string TranslateText(string input, string from, string to)
        {
            ++Counter;
            string url = string.Format("http://{0}/translate/babylon.php?v=1.0&q={1}&langpair={2}%7C{3}&callback=ret",
                Domain, Velnefen.Net.HtmlDoc.Encode(input), codes[from], codes[to]);
            try
            {
                string jsonp = html.GetJavascript(url, "UTF-8");
                int open = jsonp.IndexOf('(');
                // Keeps the text between the first "(" and the last ")", the JSON inside the
                // callback.
                IDictionary<string, object> json = JsonParser.FromJson(jsonp.Substring(open + 1, jsonp.LastIndexOf(')') - open - 1));
                // A missing translatedText key throws inside the try and yields an empty string.
                return (json["translatedText"] as string).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    public class Translator
    {
        /// <summary>
        /// A service that succeeds after its Counter has passed this number is reset and sent to
        /// the back.
        /// </summary>
        private const int gear_change = 300;

        private static List<ITranslator> _translators;
        /// <summary>
        /// Runs once, on first use of Translator; each Accessibility check sends a request, and a
        /// service unreachable then is never added.
        /// </summary>
        static Translator()
        {
            _translators = new List<ITranslator>();

            Google google = new Google();
            google.Priority = 0;

            Fresheye fresheye = new Fresheye();
            fresheye.Priority = 1;

            Baidu baidu = new Baidu();
            baidu.Priority = 2;

            Babylon babylon = new Babylon();
            babylon.Priority = 3;

            // Priorities 1, 2 and 3 are set before the checks, so the order holds among those that
            // are added.
            if (fresheye.Accessibility)
            {
                _translators.Add(fresheye);
            }

            if (baidu.Accessibility)
            {
                _translators.Add(baidu);
            }


            if (babylon.Accessibility)
            {
                _translators.Add(babylon);
            }
        }

        public Translator()
        {

        }

        /// <summary>
        /// テキストを翻訳する
        /// </summary>
        /// <param name="input">テキスト</param>
        /// <param name="from">翻訳元言語</param>
        /// <param name="to">翻訳先言語</param>
        /// <returns>翻訳された文字列</returns>
        public string TranslateText(string input, string from, string to)
        {
            string retval = string.Empty;

            // Blank input returns empty before any sort or count change.
            if (input.Trim().Length == 0)
            {
                return retval;
            }

            // 優先度を比較する
            _translators.Sort(CompareByPriority);


            // Services are tried in ascending Priority; an empty result demotes that service and
            // moves on. When none succeeds the last empty result, or an empty string if none could
            // translate, is returned.
            foreach (ITranslator translator in _translators)
            {
                if (translator.ICanTrans(from, to))
                {
                    retval = translator.TranslateText(input, from, to);

                    if (retval.Length > 0)
                    {
                        // Counter was raised inside TranslateText, so a Fresheye instance passes
                        // 300 on its 301st call, is reset to 0 and demoted.
                        if (translator.Counter > gear_change)
                        {
                            translator.Counter = 0;

                            // Demotion changes priorities only; the list order changes at the next
                            // sort.
                            change2lowest(translator);
                        }
                        break;
                    }
                    else
                    {
                        change2lowest(translator);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// The demoted service is first set one above the highest priority, then every priority,
        /// its own included, drops by one. This leaves it above all others, the last position
        /// after the next sort.
        /// </summary>
        private void change2lowest(ITranslator translator)
        {
            // 翻訳順位を入れてくる
            translator.Priority = _translators.Max(t => t.Priority) + 1;

            // 翻訳順位を下げる
            foreach (ITranslator trans in _translators)
            {
                // With priorities 1, 2 and 3, demoting the one at 1 first gives it 4, and this
                // loop leaves 3, 1 and 2.
                trans.Priority -= 1;
            }
        }

        int CompareByPriority(ITranslator x, ITranslator y)
        {
            // A lower Priority sorts first.
            return x.Priority - y.Priority;
        }

    }

    /// <summary>
    /// Not an ITranslator; its TranslateText always returns an empty string.
    /// </summary>
    class Yahoo
    {
        public string TranslateText(string input, string from, string to)
        {
            string retval = string.Empty;

            return retval;
        }
    }
}
