using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;

namespace Tests
{
    /// <summary>
    /// The stand-in servers, started once for the test run on a free port of 127.0.0.1. Requests to
    /// the fixed hosts of the geocoding client reach them through the web proxy setting.
    /// </summary>
    public static class TestServers
    {
        private static readonly Lazy<string> Address = new Lazy<string>(() =>
        {
            WebApplication app = Servers.Program.Create(new[] { "--urls", "http://127.0.0.1:0" });
            app.StartAsync().GetAwaiter().GetResult();
            string url = app.Urls.First();
            WebRequest.DefaultWebProxy = new WebProxy(url);
            return url;
        });

        public static string Url
        {
            get { return Address.Value; }
        }
    }
}
