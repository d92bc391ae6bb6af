using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkShop_Services.Tests
{
    // Calls the running service over HTTP as its clients do: GET /Service1.svc/<op>?<param>=<value>.
    public static class Client
    {
        public const string Token = "WorkShop_Services-app-key";
        /// <summary>
        /// SERVICE_URL, when set, replaces the local address. It must end with "/" because
        /// operation names are appended directly.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://127.0.0.1:8080/Service1.svc/";
        /// <summary>
        /// A long timeout, since every call blocks on .Result.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        // The operation's answer, decoded from its JSON form (a string result comes back as a JSON string).
        public static string Get(string op, params (string name, object value)[] args)
        {
            // The invariant culture makes decimals go out with a "." separator whatever the
            // machine's culture.
            string query = string.Join("&", args.Select(a => a.name + "=" + Uri.EscapeDataString(Convert.ToString(a.value, System.Globalization.CultureInfo.InvariantCulture))));
            string body = Http.GetStringAsync(BaseUrl + op + (query == "" ? "" : "?" + query)).Result;
            // Every answer is JSON, so a string result comes back unquoted. A JSON null gives
            // null.
            return JsonConvert.DeserializeObject(body)?.ToString();
        }

        // POST /Service1.svc/<op> with the body as given; the answer's text as it comes (not decoded).
        public static string Post(string op, HttpContent body) => Http.PostAsync(BaseUrl + op, body).Result.Content.ReadAsStringAsync().Result;

        // A string answer that holds a table (JSON array) or a data set (JSON object of tables).
        public static JArray Table(string op, params (string name, object value)[] args) => JArray.Parse(Get(op, args));
        /// <summary>
        /// Parse throws when the answer is not a JSON object, e.g. "404" for a wrong token.
        /// </summary>
        public static JObject DataSet(string op, params (string name, object value)[] args) => JObject.Parse(Get(op, args));

        public static string Json(object o) => JsonConvert.SerializeObject(o);

        // A fresh name, so that tests don't meet each other's rows.
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
