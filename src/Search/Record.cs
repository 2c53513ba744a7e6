/*
 * Base class for a product record from a search engine. It holds the scraped fields as protected
 * strings, an identifier map keyed by Code and a string dictionary of extended info, and exposes
 * them through read-only properties. Subclasses fill the fields by overriding GetBrief and
 * RefreshDetails; the base versions only report on what is already set. The engine constructor
 * seeds the extended-info dictionary with one empty entry per column name from the engine, and
 * subclasses then read and write those entries by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Drawing;
using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search
{
    [Serializable]
    public class Record : IRecord, IDisposable
    {
        protected ISearch _engine = null;
        public void Dispose()
        {
            try
            {
                GC.GetTotalMemory(false);
                GC.Collect(0);
            }
            catch (Exception) { }
        }

        protected HtmlDoc htmldoc = new HtmlDoc();
        /// <summary>
        /// All five codes start present with empty values, so reading an entry such as
        /// ID[Code.OTHER] never hits a missing key.
        /// </summary>
        protected IDictionary<Code, string> _id = new Dictionary<Code, string>
        {
            {Code.ASIN, string.Empty},
            {Code.ISBN, string.Empty},
            {Code.EAN, string.Empty},
            {Code.UPC, string.Empty},
            {Code.OTHER, string.Empty}
        };
        protected string _rank = string.Empty, _weight = string.Empty, _brand = string.Empty;
        protected string _name = string.Empty;
        protected string _link = string.Empty;
        protected string _price = string.Empty;
        protected string _description = string.Empty;
        protected string _category = string.Empty;
        protected string _associateTag = string.Empty;
        protected List<string> _imageUri = new List<string>();
        protected List<Provider> _shops = new List<Provider>();
        protected ProviderSummary _summary = new ProviderSummary();

        protected string _stock = string.Empty;
        protected string _condition = string.Empty;

        protected IDictionary<string, string> _info = new Dictionary<string, string>();

        // 寄存商店回傳的訊息
        // 商品名稱，完整商品名稱，商品編號，價錢，發售日（資料時間），作者/出版社，商品連結，折扣（或加價），剩餘庫存 *，動態獲取的店家網址 *
        protected String[] _reserveInfo = { String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty };

        protected String _shipping = String.Empty; // 運費資訊
        public Record() { }

        public Record(ISearch engine)
            : this()
        {
            // _engine is assigned before the loop because Engine, a virtual property, reads it; a
            // column name that appears twice is added only once.
            this._engine = engine;
            foreach (string columnName in Engine.RecordColumn)
            {
                if (!_info.ContainsKey(columnName))
                {
                    _info.Add(columnName, string.Empty);
                }
            }
        }

        public Record(ISearch engine, string url)
            : this(engine)
        {
            _link = url;
        }

        public String Rank
        {
            get { return _rank; }
        }

        public String Shipping
        {
            get { return _shipping; }
        }

        public String Category
        {
            get { return _category; }
        }

        public String[] Reserve
        {
            get { return _reserveInfo; }
        }

        public virtual ISearch Engine
        {
            get { return _engine; }
        }

        public virtual IDictionary<Code, string> ID
        {
            get { return _id; }
        }

        public virtual string Brand
        {
            get { return _brand; }
        }

        public virtual string Name
        {
            get { return _name; }
        }

        public virtual string Price
        {
            get { return _price; }
        }

        public virtual string AssociatedUri
        {
            get
            {
                // With no tag the raw link is returned; otherwise the tag is appended after an
                // ampersand, so link x?id=1 and tag t=a give x?id=1&t=a. Unlike Uri, this link is
                // not passed through HtmlDoc.Decode.
                if (_associateTag.Length == 0)
                {
                    return _link;
                }
                return _link + "&" + _associateTag;
            }
        }

        public virtual string Uri
        {
            get { return HtmlDoc.Decode(_link); }
        }

        public virtual string Stock
        {
            get { return _stock; }
        }

        public virtual string Description
        {
            get { return _description; }
        }

        /// <summary>
        /// ImageLinks and ShopList hand out the record's own lists, so changes a caller makes show
        /// up in the record.
        /// </summary>
        public virtual List<string> ImageLinks
        {
            get { return _imageUri; }
        }

        public virtual List<Provider> ShopList
        {
            get { return _shops; }
        }

        public virtual ProviderSummary Summary
        {
            get { return _summary; }
        }

        public virtual String Weight
        {
            get { return _weight; }
        }
        public virtual string Condition
        {
            get { return _condition; }
        }

        protected void AddShop(Provider p)
        {
            _shops.Add(p);
        }

        public virtual bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            // The live dictionary is returned, not a copy. After the engine constructor it already
            // holds entries even if nothing was filled, so the result is true whenever the engine
            // lists any columns.
            reference = _info;
            return _info.Count > 0;
        }
        public virtual void StockShopInfo(string uri, string referer = "")
        {
            // Does nothing in the base class.
            return;
        }
        /// <summary>
        /// Get basic info of this item.
        /// </summary>
        /// <param name="node">Xml element pointed to the item</param>
        /// <returns>true if get successful</returns>
        public virtual bool GetBrief(HtmlNode node)
        {
            // Ignores node; subclasses set _name and _link first and then call this, which reports
            // success when both are nonempty.
            return (this._name.Length != 0 && this._link.Length != 0);
        }
        public virtual bool GetBrief(XmlNode node)
        {
            return false && (this._name.Length != 0 && this._link.Length != 0);
        }

        /// <summary>
        /// Refresh shop details
        /// </summary>
        /// <returns>true if successful</returns>
        public virtual bool RefreshDetails()
        {
            // The base version only traces the link and reports failure.
            System.Diagnostics.Trace.WriteLine(this._link, "[Debug:RefreshDetails]");
            return false;
        }

        /// <summary>
        /// Download image from Uri.
        /// </summary>
        /// <param name="url"></param>
        /// <returns>Bitmap image</returns>
        public Bitmap GetImage(string url)
        {
            Bitmap _image = this.htmldoc.GetImage(url);
            if (_image != null)
            {
                // The url is recorded only when a bitmap came back, and only once.
                if (!this._imageUri.Contains(url)) this._imageUri.Add(url);
            }
            return _image;
        }
    }
}
