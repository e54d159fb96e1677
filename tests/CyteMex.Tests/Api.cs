/*
 * Shared test fixture. Its static constructor starts the program's HTTP listener on port 18088
 * once per test run and builds one HttpClient rooted at the api/ path. The tests then call Post
 * with an action path and a body object, and use Base64 and Xml to pass documents in and read them
 * back. The certificate serials, PIN and folder come from environment variables, so each one is
 * null when its variable is not set.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml;
using CyteMex.Host;
using Newtonsoft.Json;

namespace CyteMex.Tests
{
    /// <summary>
    /// The program's listener, started once as Program.Main starts it, on a test port; and the
    /// stand-ins that stubs/token/setup.sh made (its env.sh is sourced before the run).
    /// </summary>
    public static class Api
    {
        public const string Url = "http://localhost:18088/";
        public static readonly HttpClient Client;

        public static readonly string StoreSerial = Environment.GetEnvironmentVariable("CYTEMEX_STORE_SERIAL");
        public static readonly string ExpiredSerial = Environment.GetEnvironmentVariable("CYTEMEX_EXPIRED_SERIAL");
        public static readonly string TokenSerial = Environment.GetEnvironmentVariable("CYTEMEX_TOKEN_SERIAL");
        public static readonly string TokenPin = Environment.GetEnvironmentVariable("CYTEMEX_TOKEN_PIN");
        public static readonly string Certs = Environment.GetEnvironmentVariable("CYTEMEX_CERTS");

        static Api()
        {
            Program.Start(Url);
            Client = new HttpClient { BaseAddress = new Uri(Url + "api/"), Timeout = TimeSpan.FromMinutes(3) };
        }

        public static T Post<T>(string action, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // Blocks on the result. The status code is not checked, so the body of an error
            // response is deserialized into T as well.
            var response = Client.PostAsync(action, content).Result;
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
        }

        public static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static XmlDocument Xml(string base64)
        {
            // Whitespace is kept so that a signed document reads back with the exact text its
            // digests were computed over.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            return doc;
        }

        /// <summary>An invoice as the standards 32, 68 and 92 sign it, and 78 by its DLHDon.</summary>
        public const string Invoice = "<?xml version=\"1.0\" encoding=\"utf-8\"?><HDon><DLHDon Id=\"SignData\"><TTChung><SHDon>1</SHDon></TTChung>"
            + "<NBan><Ten>Công ty Thử nghiệm</Ten><MST>0101234567</MST></NBan></DLHDon><DSCKS><NBan /><NMua /></DSCKS></HDon>";

        public static string TempDir()
        {
            // A fresh folder under the system temp path, named by a new GUID. Nothing here deletes
            // it.
            string dir = Path.Combine(Path.GetTempPath(), "cytemex-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
