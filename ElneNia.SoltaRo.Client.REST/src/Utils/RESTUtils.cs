using System;
using System.Net.Http.Headers;
using System.Text;
using System.Net.Http;

namespace ElneNia.SoltaRo.Client.REST.Utils
{
    public static class RESTUtils
    {
        // we need strings which can be usable in the url, e.g. input from the user may contain characters which lead to a wrong url.
        // Also the data can be used in cases compatible with XML (e.g. XML-Subsets) as identifiers.
        public static string EncodeEntityNameForTM1UrlString(this string valueToConvert)
        {
            if (valueToConvert == null) return null;

            var result = valueToConvert.Replace("'", "''"); // single quotes must be escaped
            return Uri.EscapeDataString(result);
        }

        public static string EncodeForUrlString(this string valueToConvert)
        {
            // Null gives an empty segment, not "=". Otherwise, "ab" becomes bytes 61 62, then
            // "YWI=", and the result is "=YWI=".
            if (valueToConvert == null) return string.Empty;
            return '=' + valueToConvert.ToBase64();
        }

        /// <summary>
        /// Encodes a string to base64 that can be used inside a url-part.
        /// See also http://rfc.net/rfc4648.html#section-5
        /// </summary>
        /// <param name="encode">the string</param>
        /// <returns>the encoded string</returns>
        public static string ToBase64(this string encode)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] toEncodeAsBytes
                  = encoding.GetBytes(encode);
            string returnValue
                  = Convert.ToBase64String(toEncodeAsBytes,0,toEncodeAsBytes.Length);

            // https://en.wikipedia.org/wiki/Base64#URL_applications
            // Modified Base64 for URL variants exist (such as base64url), where the '+' and '/' (standard Base64) are respectively replaced by '-' and '_'[29][30], so that using URL encoders/decoders is no longer necessary
            // However, this variant's usage is not consistent: while ​'_' is a valid Base64 digit both in MIME and crypt(3), ​'-' is not.[citation needed] 
            returnValue = returnValue.Replace("+", "-").Replace("/", "_");

            return returnValue;
        }

        /// <summary>
        /// Decodes a string which was encoded to base64 with the ToBase64-function inside and url-part
        /// </summary>
        /// <param name="decode">the string to decode</param>
        /// <returns>the decoded string</returns>
        public static string FromBase64(this string decode)
        {
            // Expects the bare encoded text. A leading '=' added by EncodeForUrlString must be
            // removed first or decoding fails. Null input throws.
            decode = decode.Replace("-", "+").Replace("_", "/");
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetString(Convert.FromBase64String(decode));
        }

        public static void AddApplicationJsonContentTypeToRequest(HttpContent request)
        {
            request.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
        }
    }
}
