using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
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
            Assert.Equal("\"" + typeof(Program).Assembly.GetName().Version + "\"", version);
        }

        [Fact]
        public void UpdateQuanovoSignStartsTheProgramAgain()
        {
            // The exe as users start it, on App.config's URL.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyteMex.Host.exe");
            var client = new HttpClient { BaseAddress = new Uri("http://localhost:8088/api/") };
            var first = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
            try
            {
                Assert.Equal("\"1.0.0.0\"", WaitForVersion(client));
                client.PostAsync("HoaDon/UpdateQuanovoSign", new StringContent("")).Wait();
                Assert.True(first.WaitForExit(30000));
                Assert.Equal("\"1.0.0.0\"", WaitForVersion(client));
            }
            finally
            {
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
