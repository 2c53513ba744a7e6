/*
 * Loads one product page into a record. The constructor fetches the URL and rejects any page whose
 * body id is not productDisplay. It then reads the part number and description from meta tags in
 * the head, and the item number, name, price and image link from fixed chains of nested body
 * elements. The image is downloaded into an in-memory Bitmap, and the part number drives a second
 * request whose XML answer becomes IkeaStock entries. The constructor swallows every failure, so
 * callers test isValid instead of catching.
 */
using System;
using System.Xml;
using System.Net;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Ikea
{

    public class IkeaRecord : IDisposable
    {

        // 画像ファルネーム
        private string _ProductImgPath;
        private string _ProductImgFileName;
        private string _ProductImg;          // 商品画像

        private string _ItemNumber;          // 型番	
        private string _PartNumber;          //
        private string _PackagePrice;        // 値段
        private string _Description;            // 説明
        private string _ProductName;         // 商品名

        private   string	_urlRecord	;
        private Image _image;

        private static string site = string.Empty;
        private static string baseSite = string.Empty;
        private static string stockQuery = string.Empty;
        private static string directory = string.Empty;
        
        /// <summary>
        /// Set once per process. directory under Search.TempPath holds per-part folders, site is
        /// the bare address that completes image paths, and stockQuery is the jp availability
        /// address that GetStockQuery extends.
        /// </summary>
        static IkeaRecord()
        {
            directory = Search.TempPath + "Ikea/";
            site = Ikea.Site(string.Empty);
            baseSite = Ikea.Site("jp");
            stockQuery = baseSite + "/iows/catalog/availability/";
        }

        private void GetStockQuery(string partnumber)
        {
            // Example: part number "123" gives stockQuery + "123/?". An empty part number still
            // sends stockQuery + "/?".
            string url = stockQuery;
            try
            {
                // partnumber　の一覧に合わせてURLを組み立てます。
                url += partnumber;
                url += "/?";
                // Only XmlException and WebException are caught here. Others, such as one thrown
                // by the IkeaStock constructor, go on to the constructor's catch, and entries
                // already added are kept.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK
                   || response.StatusCode == HttpStatusCode.MovedPermanently
                   || response.StatusCode == HttpStatusCode.Found)
                {
                    if (response.ContentType.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase))
                    {
                        using (StreamReader value = new StreamReader(response.GetResponseStream()))
                        {
                            string xmltex = value.ReadToEnd();
                            XmlDocument xmldoc = new XmlDocument();
                            // With no resolver, DTDs and external entities named in the answer are
                            // not fetched.
                            xmldoc.XmlResolver = null;
                            xmldoc.LoadXml(xmltex);
                            // ルート
                            foreach (XmlNode outtagname in xmldoc.DocumentElement.ChildNodes)
                            {
                                // 全体ノード
                                if (outtagname.Name.Trim() == "availability")
                                {
                                    // 各国ノード
                                    foreach (XmlNode innertage in outtagname.ChildNodes)
                                    {
                                       // Each child of an availability element becomes one
                                       // IkeaStock, in document order. Entries from several
                                       // availability elements are appended to the same list.
                                       _StockInfo.Add(new IkeaStock(innertage)); 
                                    }
                                }
                            }
                        }
                    }
                }
            }catch(XmlException) { }
            catch(WebException){ }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this list already exists when
        /// GetStockQuery appends to it. It stays empty when the page or the stock lookup fails.
        /// </summary>
        private List<IkeaStock> _StockInfo = new List<IkeaStock>();

        /// <summary>
        /// IkeaRecord クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="url"></param>
        public IkeaRecord(string url)
        {
            try
            {
                HtmlDoc hd = new HtmlDoc();
                Velnefen.Search.HtmlParser.HtmlDocument htmldoc = hd.Get(url, "UTF-8");
                // A null document throws on the next line. The record is still constructed, with
                // every field left null.
                _urlRecord = url; // 自分のurl

                if (htmldoc.DocumentNode != null)
                {
                    HtmlNode body = htmldoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    HtmlNode header = htmldoc.DocumentNode.SelectSingleNode("//html[1]//head[1]");

                    // Only product pages pass. The exception goes straight to the catch below, so
                    // every field stays null.
                    if (body == null || body.Id != "productDisplay") // ルートが違うときは読込失敗
                    {
                        throw new Exception("IkeaRecord.ERROR");
                    }

                    // Read first because the part number names the image folder and builds the
                    // stock query.
                    _PartNumber = GetPartNumber(header);
                    _ProductImgPath = directory + _PartNumber;
                    // A folder is created only for a non-empty part number. Part "123" gives an
                    // image path of directory + "123//image.jpg"; an empty one gives directory +
                    // "//image.jpg".
                    if ( _PartNumber != string.Empty && ( ! Directory.Exists(directory + _PartNumber)))
                    {
                        Directory.CreateDirectory(directory + _PartNumber);
                    }
                    _ProductImgFileName = _PartNumber + @"//" + "image.jpg";
                    _ProductImgPath += @"//" + "image.jpg";
                    _Description = GetDescription(header);
                    _ItemNumber = GetItemNumber(body);
                    _ProductName = GetProductName(body);
                    _PackagePrice = GetPackagePrice(body);
                    _ProductImg = GetImageLink(body);
                    if (_ProductImg != string.Empty)
                    {
                        // Runs only when an image link was found. Its result is not checked, so a
                        // failed download leaves Picture null.
                        LoadImageUrl(_ProductImg, _ProductImgPath);
                    }
                    GetStockQuery(_PartNumber);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 破棄インターフェース のメンバ IDisposable です。
        /// </summary>
        public void Dispose()
        {
            // Releases the bitmap from LoadImageUrl when one was loaded.
            if (_image != null)
            {
                _image.Dispose();
            }
        }

        private string GetDescription(HtmlNode header)
        {
            string result = string.Empty;
            HtmlNode element = HtmlDoc.GetInner(header, "meta", "name", "description");
            if (element != null)
            {
                // The trimmed content attribute of the description meta tag, or an empty string
                // when the tag is absent.
                result = element.Attributes["content"].Value.Trim();
            }
            return result;
        }

        private string GetPartNumber(HtmlNode header)
        {
            string result = string.Empty;
            // Same lookup as GetDescription, on the partnumber meta tag.
            HtmlNode element = HtmlDoc.GetInner(header, "meta", "name", "partnumber");
            if (element != null)
            {
                result = element.Attributes["content"].Value.Trim();
            }
            return result;
        }

        private string GetItemNumber(HtmlNode body)
        {
            string result = string.Empty;
            // Each body getter walks a fixed path from body and keeps an empty result unless the
            // final element passes its id or class check. Here the itemNumber div must also carry
            // class floatLeft.
            HtmlNode element = HtmlDoc.GetInner(body, "div", "id", "allContent");
            element = HtmlDoc.GetInner(element, "div", "id", "mainPadding");
            element = HtmlDoc.GetInner(element, "div", "id", "main");
            element = HtmlDoc.GetInner(element, "div", "class", "rightContent");
            element = HtmlDoc.GetInner(element, "div", "id", "pipContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "rightNavContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "rightNavInfoDiv");
            element = HtmlDoc.GetInner(element, "div", "class", "itemNumber");
            element = HtmlDoc.GetInner(element, "div", "id", "itemNumber");
            if(element != null)
            {
                if(element.Attributes["class"].Value.Trim() == "floatLeft")
                {
                    result = element.InnerText.Trim();
                }
            }
            return result;
        }

        private string GetProductName(HtmlNode body)
        {
            string result = string.Empty;
            HtmlNode element = HtmlDoc.GetInner(body, "div", "id", "allContent");
            element = HtmlDoc.GetInner(element, "div", "id", "mainPadding");
            element = HtmlDoc.GetInner(element, "div", "id", "main");
            element = HtmlDoc.GetInner(element, "div", "class", "rightContent");
            element = HtmlDoc.GetInner(element, "div", "id", "pipContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "rightNavContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "rightNavInfoDiv");
            element = HtmlDoc.GetInner(element, "div", "id", "productInfoWrapper1");
            element = HtmlDoc.GetInner(element, "div", "id", "productInfoWrapper2");
            element = HtmlDoc.GetInner(element, "h1", string.Empty, string.Empty);
            element = HtmlDoc.GetInner(element, "div", "class", "productName");
            if (element != null)
            {
                // The productName div inside the h1 must have id name.
                if (element.Id == "name")
                {
                    result = element.InnerText.Trim();
                }
            }
            return result;
        }

        private string GetPackagePrice(HtmlNode body)
        {
            string result = string.Empty;
            HtmlNode element = HtmlDoc.GetInner(body, "div", "id", "allContent");
            element = HtmlDoc.GetInner(element, "div", "id", "mainPadding");
            element = HtmlDoc.GetInner(element, "div", "id", "main");
            element = HtmlDoc.GetInner(element, "div", "class", "rightContent");
            element = HtmlDoc.GetInner(element, "div", "id", "pipContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "rightNavContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "rightNavInfoDiv");
            element = HtmlDoc.GetInner(element, "div", "id", "productInfoWrapper1");
            element = HtmlDoc.GetInner(element, "div", "id", "productInfoWrapper2");
            element = HtmlDoc.GetInner(element, "div", "class", "priceContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "prodPrice");
            element = HtmlDoc.GetInner(element, "span", "class", "packagePrice");


            if (element != null)
            {
                // The price text is kept as shown on the page, unparsed, from the span with id
                // price1.
                if (element.Id == "price1")
                {
                    result = element.InnerText.Trim();
                }
            }
            return result;
        }

        private string GetImageLink(HtmlNode body)
        {
            string result = string.Empty;
            HtmlNode element = HtmlDoc.GetInner(body, "div", "id", "allContent");
            element = HtmlDoc.GetInner(element, "div", "id", "mainPadding");
            element = HtmlDoc.GetInner(element, "div", "id", "main");
            element = HtmlDoc.GetInner(element, "div", "class", "rightContent");
            element = HtmlDoc.GetInner(element, "div", "id", "pipContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "leftMainContainer");
            element = HtmlDoc.GetInner(element, "div", "id", "mainImgConatiner");
            element = HtmlDoc.GetInner(element, "img", "id", "productImg");
            if (element != null)
            {
                if (element.Id == "productImg")
                {
                    // src is treated as a path from the site root and prefixed with the bare site,
                    // without /jp/ja.
                    result = site + element.Attributes["src"].Value.Trim();
                }
            }
            return result;
        }

        private bool LoadImageUrl( string uri,string fileName)
        {
            // Create is outside the try, so a malformed link throws to the constructor's catch.
            // Only a failing GetResponse returns false.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch(Exception)
            {
                return false;
            }
            if (response.StatusCode == HttpStatusCode.OK
                || response.StatusCode == HttpStatusCode.MovedPermanently
                || response.StatusCode == HttpStatusCode.Found)
            {
                if (response.ContentType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
                {
                    // GDI+ reads a bitmap's stream for the bitmap's whole life, so the picture is
                    // copied into a memory stream that stays open with it.
                    MemoryStream image = new MemoryStream();
                    using (Stream value = response.GetResponseStream())
                    {
                        value.CopyTo(image);
                    }
                    image.Position = 0;
                    // Bitmap throws when the bytes are not a readable image, and that exception
                    // reaches the constructor's catch. Content types not beginning with "image"
                    // return false without decoding.
                    _image = new Bitmap(image);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 説明インターフェース Picture のプロパティです。
        /// </summary>
        public Image Picture
        {
            get { return _image; }
        }
        /// <summary>
        /// 説明インターフェース Name のプロパティです。
        /// </summary>
        public string Name 
        {
            // Always holds two newlines and parentheses. Name "Sofa" with item "001" gives
            // "Sofa\n(001)\n", and two null fields still give "\n()\n".
            get { return string.Format("{0}\n({1})\n",_ProductName, _ItemNumber); }
        }

        /// <summary>
        /// 説明インターフェース Information のプロパティです。
        /// </summary>
        public string Information 
        {
            get { return _Description; }
        }

        /// <summary>
        /// 説明インターフェース Price のプロパティです。
        /// </summary>
        public string Price 
        {
             get { return _PackagePrice; }
        }

        /// <summary>
        /// 説明インターフェースisValid のプロパティです。
        /// </summary>
        public bool isValid
        {
            get 
            {
                try
                {
                    // Name is never shorter than 4 characters, so validity rests on Information
                    // and Price. A null field throws in Length and the catch returns false, which
                    // is how a record whose page failed comes out invalid.
                    return Name.Length > 0 && Information.Length > 0 && Price.Length > 0;
                }catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 在庫データにアクセス
        /// </summary>
        public List<IkeaStock> Stock
        {
            // Returns the list itself, not a copy, so the caller's changes show through.
            get { return _StockInfo; }
        }
    }
}
