/*
 * Runs product searches against the Amazon Product Advertising API's ItemSearch operation with
 * signed request URLs, and turns the XML items it gets back into AmazonPaiRecord results. Do picks
 * one of two searches from the Condition: a code search that keeps only items whose ASIN, ISBN,
 * EAN or UPC equals the code, or a keyword search that keeps every item GetBrief accepts. Both go
 * through a LoadResult overload, which fetches the XML, checks it with ResponseIfError and reports
 * items through ProgressChanged. Isvalid and SalesRank send their own one-off requests with the
 * same credentials and region.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;
using Velnefen.Search.Amazon;
using System.Threading.Tasks;

namespace Velnefen.Search.AmazonPai
{
    /// <summary>
    /// Extends the base Amazon searcher, and Do falls back to base.Do when the API search throws
    /// one specific not-supported message.
    /// </summary>
    public class AmazonPai : Amazon.Amazon
    {

        /// <summary>
        /// These values go into every signed request. The area-only constructor leaves all three at
        /// their initial values, and the three-argument constructor leaves ACCOUNT_ID at its
        /// initial value.
        /// </summary>
        private string AWS_ACCESS_KEY_ID = "YOUR_ACCESS_KEY_ID";
        private string AWS_SECRET_KEY = "YOUR_SECRET_KEY";
        private string ACCOUNT_ID = "YOUR_ASSOCIATE_TAG";
        private const string _version = "2011-08-01";
        /// <summary>
        /// Kept alongside base(area) because the signing helper and every AmazonPaiRecord take the
        /// region directly.
        /// </summary>
        private Nation _area = Nation.UnitedStates;
        /// <summary>
        /// Filled only when the background task started by DoAsync finishes, by replacing the whole
        /// list with Do's result.
        /// </summary>
        private List<Record> temp = new List<Record>();

        public AmazonPai(Nation area, string access_key, string secret_key, string account)
            : base(area)
        {
            AWS_ACCESS_KEY_ID = access_key;
            AWS_SECRET_KEY = secret_key;
            ACCOUNT_ID = account;
            _area = area;
        }
        public AmazonPai(Nation area, string access_key, string secret_key)
            : base(area)
        {
            AWS_ACCESS_KEY_ID = access_key;
            AWS_SECRET_KEY = secret_key;
            _area = area;
        }
        public AmazonPai(Nation area): base(area)
        {
            _area = area;
        }
        /// <summary>
        /// validate API user information
        /// </summary>
        public bool Isvalid()
        {
            // The check is a real search with a fixed keyword, so it depends on network access as
            // well as on the credentials.
            SignedRequestHelper helper = new SignedRequestHelper(_area, AWS_ACCESS_KEY_ID, AWS_SECRET_KEY);

            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["Service"] = "AWSECommerceService";
            parameters["Version"] = _version;
            parameters["Operation"] = "ItemSearch";
            parameters["SearchIndex"] = "All";
            parameters["Keywords"] = "Confirm";
            parameters["AssociateTag"] = ACCOUNT_ID;
            parameters["ResponseGroup"] = "ItemAttributes,Images,Offers,SalesRank";

            string requestUrl = helper.Sign(parameters);

            XmlDocument xml = htmldoc.GetXml(requestUrl, "UTF-8");
            // ResponseIfError also sets LastErrorMsg and raises ProgressChanged, so a failed check
            // leaves the service's error code and message behind.
            if (xml == null || ResponseIfError(xml))
            {
                return false;
            }
            return true;

        }
       
        /// <summary>
        /// Returns -1 when the response holds an Errors element and 0 when TotalResults is zero or
        /// less. Otherwise it returns the total the service reports, not the number of records
        /// added. Any exception ends the load quietly and keeps whatever records were already
        /// added.
        /// </summary>
        private int LoadResult(string url, int capacity,ref List<Record> result)
        {
            int total = 0;
            try
            {
                XmlDocument xml = htmldoc.GetXml(url, "UTF-8");
                if (xml != null)
                {
                    if (ResponseIfError(xml))
                    {
                        return -1;
                    }
                    // If TotalResults is missing, the null node throws here and the catch below
                    // returns 0.
                    total = int.Parse(xml.GetElementsByTagName("TotalResults")[0].InnerText);

                    if (total <= 0)
                    {
                        return 0;
                    }
                    foreach (XmlNode item in xml.GetElementsByTagName("Item"))
                    {
                        // An item without DetailPageURL throws, which stops the whole loop;
                        // records added before it stay in result.
                        AmazonPaiRecord record = new AmazonPaiRecord(this, item["DetailPageURL"].InnerText,_area);
                        if (record.GetBrief(item))
                        {
                            result.Add(record);
                        }
                        // Progress is reported for every item, including ones GetBrief rejected.
                        this.ProgressChanged(capacity,record);

                        // Checked after each add, so with capacity 5 and ten accepted items the
                        // loop stops right after the fifth.
                        if (result.Count >= capacity)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    this.ProgressChanged(capacity, null);
                }
            }
            catch (XmlException) { }
            catch (Exception) { }
            return total;
        }

        /// <summary>
        /// Only the first Error inside the first Errors element is reported, formatted as
        /// "[Code]:Message". For example, code X with message Y gives "[X]:Y".
        /// </summary>
        private bool ResponseIfError(XmlDocument xml)
        {
            if (xml.GetElementsByTagName("Errors").Count > 0)
            {
                XmlNode err = xml.GetElementsByTagName("Errors")[0];
                this.LastErrorMsg = string.Format("[{0}]:{1}", err["Error"]["Code"].InnerText, err["Error"]["Message"].InnerText);
                this.ProgressChanged(new SearchEventArgs() { ErrMsg = this.LastErrorMsg });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same return values as the keyword overload. An item is kept only if key equals its ASIN,
        /// ISBN, EAN or UPC. Progress is reported only for kept items, plus a null record when
        /// there are no results or no document.
        /// </summary>
        private int LoadResult(string url, int capacity,string key, ref List<Record> result)
        {

            int total = 0;
            try
            {
                XmlDocument xml = htmldoc.GetXml(url, "UTF-8");
                if (xml != null)
                {
                    if (ResponseIfError(xml))
                    {
                        return -1;
                    }
                    total = int.Parse(xml.GetElementsByTagName("TotalResults")[0].InnerText);

                    if (total <= 0)
                    {
                        this.ProgressChanged(capacity, null);
                        return 0;
                    }
                    foreach (XmlNode item in xml.GetElementsByTagName("Item"))
                    {
                        AmazonPaiRecord record = new AmazonPaiRecord(this, item["DetailPageURL"].InnerText,_area);

                        if (record.GetBrief(item) && (key.Equals(record.ID[Code.ASIN])
                            || key.Equals(record.ID[Code.ISBN]) || key.Equals(record.ID[Code.EAN])
                            || key.Equals(record.ID[Code.UPC])))
                        {
                            result.Add(record);
                            this.ProgressChanged(capacity, record);
                        }
                        if (result.Count >= capacity)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    this.ProgressChanged(capacity, null);
                }
            }
            catch (XmlException) { }
            catch (Exception) { }
            return total;
        }
        /// <summary>
        /// Returns true at once, before any request is made; temp stays empty until the task
        /// assigns Do's result.
        /// </summary>
        public override bool DoAsync(Condition cond)
        {
            temp.Clear();
            Task.Factory.StartNew(() => temp = this.Do(cond));
            return true;
        }
        /// <summary>
        /// A non-empty ASin wins over Keys, and cond.Limit caps the number of records. LoadResult's
        /// return value is discarded, so callers see only the list. LastErrorMsg is cleared first,
        /// so afterwards it reflects only this search.
        /// </summary>
        public override List<Record> Do(Condition cond)
        {
            List<Record> result = new List<Record>();

            try
            {
                SignedRequestHelper helper = new SignedRequestHelper(_area, AWS_ACCESS_KEY_ID, AWS_SECRET_KEY);

                this.LastErrorMsg = string.Empty;
               if (cond.ASin.Length > 0)
                {
                    IDictionary<string, string> parameters = new Dictionary<string, string>();
                    parameters["Service"] = "AWSECommerceService";
                    parameters["Version"] = _version;
                    parameters["Operation"] = "ItemSearch";
                    parameters["SearchIndex"] = "All";
                    parameters["Keywords"] = cond.ASin;
                    parameters["AssociateTag"] = ACCOUNT_ID;
                    parameters["ResponseGroup"] = "ItemAttributes,Images,Offers,VariationOffers,SalesRank";

                    string requestUrl = helper.Sign(parameters);
    
                    this.LoadResult(requestUrl, cond.Limit, cond.ASin, ref result);
                }
               else if (cond.Keys.Count > 0)
               {
                   // Keys are joined with '+': ["red","shoe"] gives "red+shoe+", and the Trim
                   // turns it into "red+shoe". Trim also strips every '+' at either end, so a last
                   // key "c++" becomes "c".
                   string query = string.Empty;
                   foreach (string k in cond.Keys)
                   {
                       query += k;
                       query += "+";
                   }
                   query = query.Trim('+');
                   IDictionary<string, string> parameters = new Dictionary<string, string>();
                   parameters["Service"] = "AWSECommerceService";
                   parameters["Version"] = _version;
                   parameters["Operation"] = "ItemSearch";
                   parameters["SearchIndex"] = "All";
                   parameters["Keywords"] = query;
                   parameters["AssociateTag"] = ACCOUNT_ID;
                   parameters["ResponseGroup"] = "ItemAttributes,Images,Offers,VariationOffers,SalesRank";

                   string requestUrl = helper.Sign(parameters);

                   this.LoadResult(requestUrl, cond.Limit, ref result);
               }
            }
            catch (Exception e)
            {
                // This catch sees only exceptions that escape LoadResult. Only this exact message
                // triggers the base search; any other exception returns the list as it stands,
                // usually empty.
                if (e.Message.Equals("Amazon Product Advertisement Api not supported!"))
                {
                    result = base.Do(cond);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the SalesRank text of the first item whose ASIN, ISBN or EAN equals code and
        /// that has a SalesRank element. UPC is not compared here. The result is an empty string on
        /// errors, on no results, on no match and on any exception.
        /// </summary>
        public string SalesRank(string code)
        {
            string result = string.Empty;
            SignedRequestHelper helper = new SignedRequestHelper(_area, AWS_ACCESS_KEY_ID, AWS_SECRET_KEY);

            IDictionary<string, string> parameters = new Dictionary<string, string>();

            parameters["Service"] = "AWSECommerceService";
            parameters["Version"] = _version;
            parameters["Operation"] = "ItemSearch";
            parameters["SearchIndex"] = "All";
            parameters["Keywords"] = code;
            parameters["AssociateTag"] = ACCOUNT_ID;
            parameters["ResponseGroup"] = "SalesRank,ItemAttributes";

            int total = 0;
            try
            {
                string requestUrl = helper.Sign(parameters);

                XmlDocument xml = htmldoc.GetXml(requestUrl, "UTF-8");
                if (xml != null)
                {
                    if (ResponseIfError(xml))
                    {
                        return result;
                    }
                    total = int.Parse(xml.GetElementsByTagName("TotalResults")[0].InnerText);

                    if (total <= 0)
                    {
                        return result;
                    }
                    foreach (XmlNode item in xml.GetElementsByTagName("Item"))
                    {
                        // The ?. covers a missing ISBN or EAN. A missing ASIN or ItemAttributes
                        // throws instead, and the catch below returns the empty result.
                        if (code.Equals(item["ASIN"].InnerText)
                            || code.Equals(item["ItemAttributes"]["ISBN"]?.InnerText)
                            || code.Equals(item["ItemAttributes"]["EAN"]?.InnerText))
                        {
                            if (item["SalesRank"] != null)
                            {
                                result = item["SalesRank"].InnerText;
                                break;
                            }
                        }
                    }
                }
            }
            catch (XmlException) { }
            catch (Exception) { }
            return result;
        }

        
        private XmlDocument FethItem(string url)
        {
            XmlDocument xml = null;

            return xml;
        }
    }
}
