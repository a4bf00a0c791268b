// Stand-in for the host program's SDK: the helpers that a payment system calls, each doing its
// real work.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using System.Xml.Serialization;
using Telbeto.PaymentSystem.Sdk.Types.Reward;
using Hmac = System.Security.Cryptography.HMACSHA256;

namespace Telbeto.PaymentSystem.Sdk.Utility
{
    public static class JsonOptions
    {
        /// <summary>
        /// Reads camel-cased JSON.
        /// </summary>
        public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
    }

    public static class PaymentExtensions
    {
        public static string TwoDigitExpireMonth(this int month) => month.ToString("00");

        public static string TwoDigitExpireYear(this int year) => (year % 100).ToString("00");

        public static bool TryGetRewardAmount(this RewardDescription reward, out decimal amount)
        {
            amount = reward?.Amount ?? decimal.Zero;
            return amount > decimal.Zero;
        }
    }
}

namespace Telbeto.System.Types
{
    public class Response<T>
    {
        public T Value { get; set; }
        public HttpError Error { get; set; }
        public bool Success => Error == null;
    }

    public class HttpError
    {
        public string Content { get; private init; }
        public HttpStatusCode StatusCode { get; private init; }
        public string Summary => $"HTTP {(int) StatusCode} {StatusCode}: {Content}";

        public static HttpError New(string content, HttpStatusCode statusCode) =>
            new() {Content = content, StatusCode = statusCode};
    }
}

namespace Telbeto.Utility.Security
{
    public static class RandomString
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        public static string Create(int length) => new(RandomNumberGenerator.GetItems<char>(Alphabet, length));

        public static string MakeUrlFriendly(string text) => text.Replace('+', '-').Replace('/', '_');
    }

    public class HmacKey
    {
        public HmacKey(byte[] key)
        {
            Key = key;
        }

        public byte[] Key { get; }
    }

    /// <summary>
    /// A key given as Base64 text; it holds the decoded bytes.
    /// </summary>
    public class Base64HmacKey : HmacKey
    {
        public Base64HmacKey(string text) : base(Convert.FromBase64String(text))
        {
        }
    }

    public static class HmacExtensions
    {
        public static byte[] HMACSHA256(this string text, HmacKey key) => Hmac.HashData(key.Key, Encoding.UTF8.GetBytes(text));

        public static string ToBase64(this byte[] bytes) => Convert.ToBase64String(bytes);
    }
}

namespace Telbeto.Utility.Xml
{
    public static class XmlSerialize
    {
        public static string Serialize(object value)
        {
            using var writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }

        /// <summary>
        /// One entry for each element with text, keyed by its node path below the root, e.g.
        /// BankResponse/BankRrnNo; of repeated paths the first stays.
        /// </summary>
        public static Dictionary<string, string> Convert(this string xml)
        {
            var values = new Dictionary<string, string>();
            foreach (var element in XDocument.Parse(xml).Root!.Descendants().Where(e => !e.HasElements && e.Value != ""))
            {
                var path = element.AncestorsAndSelf().Reverse().Skip(1).Select(e => e.Name.LocalName);
                values.TryAdd(string.Join("/", path), element.Value);
            }

            return values;
        }

        public static bool TryGetXmlNodePath(this Dictionary<string, string> values, string path,
            out KeyValuePair<string, string> node)
        {
            var found = values.TryGetValue(path, out var text);
            node = new KeyValuePair<string, string>(path, text);
            return found;
        }
    }
}
