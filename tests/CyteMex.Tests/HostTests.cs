/*
 * Checks the host from outside. It covers the Version answer, CORS preflight handling for each
 * origin, and a separate launch of the exe under mono on its own port. That launch must log an
 * error and must exit and start again after UpdateQuanovoSign. WaitForVersion polls until a host
 * answers. The assembly attribute puts every test class into one xUnit collection, so no two tests
 * run at the same time against the shared host, its dialogs and the token session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using CyteMex.Host;
using Xunit;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace CyteMex.Tests
{
    public class HostTests
    {
        [Fact]
        public void VersionAnswersOverHttp()
        {
            string version = Api.Client.GetStringAsync("Info/Version").Result;
            // The body is a JSON string, hence the added quotes, and it must match the host
            // assembly's version.
            Assert.Equal("\"" + typeof(Program).Assembly.GetName().Version + "\"", version);
        }

        [Theory]
        [InlineData("http://localhost:8089", HttpStatusCode.OK)]
        [InlineData("http://elsewhere.example", HttpStatusCode.BadRequest)]
        public void APreflightIsAnsweredOnlyForAnOriginOfTheCorsOriginsSetting(string origin, HttpStatusCode status)
        {
            // A CORS preflight for a POST with a content-type header, as a browser sends it before
            // a cross-origin JSON call.
            var request = new HttpRequestMessage(HttpMethod.Options, "HoaDon/SignXml");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "POST");
            request.Headers.Add("Access-Control-Request-Headers", "content-type");
            var response = Api.Client.SendAsync(request).Result;
            // A plain GET with the same Origin checks the header on ordinary responses as well as
            // on the preflight.
            var version = new HttpRequestMessage(HttpMethod.Get, "Info/Version");
            version.Headers.Add("Origin", origin);
            var answer = Api.Client.SendAsync(version).Result;

            Assert.Equal(status, response.StatusCode);
            // A refused origin gets 400 and no Allow-Origin header on either response. An allowed
            // origin is echoed back, and methods and headers are answered with "*".
            if (status != HttpStatusCode.OK)
            {
                Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));
                Assert.False(answer.Headers.Contains("Access-Control-Allow-Origin"));
                return;
            }
            Assert.Equal(origin, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal(origin, answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public void TheStartedProgramLogsAndUpdateQuanovoSignStartsItAgain()
        {
            // The exe as users start it, with its App.config pointed at a URL of its own.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyteMex.Host.exe");
            // The config file is overwritten in place; if it holds no such URL, the replace
            // changes nothing.
            File.WriteAllText(exe + ".config", File.ReadAllText(exe + ".config").Replace("http://localhost:8088/", "http://localhost:18089/"));
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyteMex.log");
            // The log is deleted first, so only lines from this run are searched.
            File.Delete(log);
            var client = new HttpClient { BaseAddress = new Uri("http://localhost:18089/api/") };
            // UseShellExecute is false so that mono is started directly with the quoted exe path
            // as its argument.
            var first = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
            try
            {
                Assert.Equal("\"1.0.0.0\"", WaitForVersion(client));
                var unknown = new StringContent("{\"CertSerial\":\"0BADC0DE\",\"XmlData\":\"\"}", Encoding.UTF8, "application/json");
                client.PostAsync("HoaDon/SignXml", unknown).Wait();
                // FileShare.ReadWrite lets the log be read while the running host still holds it
                // open for writing.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    Assert.Contains(reader.ReadToEnd().Split('\n'), line => line.Contains("ERROR") && line.Contains("0BADC0DE"));
                client.PostAsync("HoaDon/UpdateQuanovoSign", new StringContent("")).Wait();
                // The first process must exit within 30 seconds of the update request. The next
                // poll then expects a new instance to answer on the same port.
                Assert.True(first.WaitForExit(30000));
                Assert.Equal("\"1.0.0.0\"", WaitForVersion(client));
            }
            finally
            {
                // Cleanup scans /proc for any process whose command line contains the exe path and
                // kills it. This also reaches the restarted instance, which the test has no handle
                // for. Errors, such as a process that ended in the meantime, are ignored.
                foreach (string dir in Directory.GetDirectories("/proc").Where(d => File.Exists(d + "/cmdline")))
                {
                    try
                    {
                        if (File.ReadAllText(dir + "/cmdline").Contains(exe))
                            Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                    }
                    catch (Exception) { }
                }
            }
        }

        private static string WaitForVersion(HttpClient client)
        {
            // Makes up to 61 attempts 500 ms apart, about 30 seconds in all. Once i reaches 60 the
            // filter no longer matches, and the AggregateException reaches the caller.
            for (int i = 0; ; i++)
            {
                try
                {
                    return client.GetStringAsync("Info/Version").Result;
                }
                catch (AggregateException) when (i < 60)
                {
                    Thread.Sleep(500);
                }
            }
        }
    }
}
