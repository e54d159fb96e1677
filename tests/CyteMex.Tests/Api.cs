using System;
using System.Net.Http;
using CyteMex.Host;

namespace CyteMex.Tests
{
    /// <summary>The program's listener, started once as Program.Main starts it, on a test port.</summary>
    public static class Api
    {
        public const string Url = "http://localhost:18088/";
        public static readonly HttpClient Client;

        static Api()
        {
            Program.Start(Url);
            Client = new HttpClient { BaseAddress = new Uri(Url + "api/"), Timeout = TimeSpan.FromMinutes(3) };
        }
    }
}
