/*
 * Builds signed Product Advertising API request URLs. Sign looks up the host for the area given to
 * the constructor and adds the access key and the current UTC time to the caller's parameters. It
 * then sorts them, percent-encodes each key and value with Encode, and appends a Base64
 * HMAC-SHA256 signature keyed with the secret key. The query that is signed and the query that is
 * returned are the same string, so the two cannot differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Velnefen.Search.AmazonPai
{
    /// <summary>
    /// Signs Product Advertising API requests for one area's endpoint: AWSAccessKeyId and
    /// Timestamp are added, the parameters sorted and RFC 3986-encoded, and an HMAC-SHA256
    /// Signature of "GET\nhost\n/onca/xml\nquery" appended.
    /// </summary>
    public class SignedRequestHelper
    {
        /// <summary>
        /// A Nation not listed here makes Sign throw before any work is done.
        /// </summary>
        private static readonly IDictionary<Nation, string> _endpoints = new Dictionary<Nation, string>
        {
            {Nation.UnitedStates, "webservices.amazon.com"},
            {Nation.Japan, "webservices.amazon.co.jp"},
            {Nation.UnitedKingdom, "webservices.amazon.co.uk"},
            {Nation.Germany, "webservices.amazon.de"},
            {Nation.France, "webservices.amazon.fr"},
            {Nation.Canada, "webservices.amazon.ca"},
            {Nation.Italy, "webservices.amazon.it"},
            {Nation.Spain, "webservices.amazon.es"},
            {Nation.China, "webservices.amazon.cn"},
            {Nation.India, "webservices.amazon.in"},
        };
        private Nation _area;
        private string _accessKey;
        private string _secretKey;

        public SignedRequestHelper(Nation area, string accessKey, string secretKey)
        {
            _area = area;
            _accessKey = accessKey;
            _secretKey = secretKey;
        }

        /// <summary>
        /// The full signed request URL; an area without an endpoint throws.
        /// </summary>
        public string Sign(IDictionary<string, string> request)
        {
            if (!_endpoints.ContainsKey(_area))
            {
                throw new Exception("Amazon Product Advertisement Api not supported!");
            }
            string host = _endpoints[_area];
            // Ordinal order sorts by character code, so uppercase names precede lowercase ones,
            // with "Zeta" before "alpha"; copying also leaves the caller's dictionary unchanged.
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(request, StringComparer.Ordinal);
            // Set after the copy, so these two replace any caller entries that have the same keys.
            parameters["AWSAccessKeyId"] = _accessKey;
            parameters["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // Keys and values are both encoded and joined with '&' in sorted order.
            string query = string.Join("&", parameters.Select(p => Encode(p.Key) + "=" + Encode(p.Value)));

            string signature;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_secretKey)))
            {
                // The string to sign is the method, host and path on separate lines, then the
                // query, and it must match the URL built below byte for byte.
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET\n" + host + "\n/onca/xml\n" + query)));
            }
            // The Base64 signature can contain '+', '/' and '=', which Encode turns into %2B, %2F
            // and %3D.
            return "http://" + host + "/onca/xml?" + query + "&Signature=" + Encode(signature);
        }

        /// <summary>
        /// RFC 3986: every UTF-8 byte but A-Z a-z 0-9 - _ . ~ as %XX.
        /// </summary>
        private static string Encode(string text)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                // Each UTF-8 byte is tested as a char, so bytes of 128 or more never match and
                // every multibyte character is escaped: 'é' becomes %C3%A9, and a space becomes
                // %20.
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                    encoded.Append(c);
                else
                    encoded.Append('%').Append(b.ToString("X2"));
            }
            return encoded.ToString();
        }
    }
}
