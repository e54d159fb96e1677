using System.Net.Http;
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
    }
}
