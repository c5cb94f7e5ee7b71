// Test host side: one stand-in photo service per test run, and the service's hosts sent to it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PicasaServer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PicasaPhone.Tests
{
    public static class TestService
    {
        private static readonly object Gate = new object();
        private static WebApplication app;

        /// <summary>Users: alice/secret, bob/pw, carol/pw3, dave/pw4; alice's contacts: bob, carol.</summary>
        public static Accounts Accounts
        {
            get
            {
                Start();
                return app.Services.GetRequiredService<Accounts>();
            }
        }

        /// <summary>Starts the service on a free loopback port and registers the prefixes (once).</summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (app != null)
                {
                    return;
                }

                app = PicasaServer.Program.Start(new[]
                {
                    "--urls", "http://127.0.0.1:0",
                    "--user", "alice@gmail.com:secret", "--user", "bob@gmail.com:pw",
                    "--user", "carol@gmail.com:pw3", "--user", "dave@gmail.com:pw4",
                    "--contact", "alice@gmail.com:bob@gmail.com", "--contact", "alice@gmail.com:carol@gmail.com",
                });
                Environment.SetEnvironmentVariable("PHOTO_SERVICE_URL", app.Urls.First() + "/");
                RegisterPrefixes();
            }
        }

        /// <summary>What a host does: sends the service's hosts to PHOTO_SERVICE_URL (read at each request), same path and query.</summary>
        public static void RegisterPrefixes()
        {
            var creator = new Redirect();
            WebRequest.RegisterPrefix("https://www.google.com/", creator);
            WebRequest.RegisterPrefix("https://picasaweb.google.com/", creator);
        }

        /// <summary>An anonymous download, as the app does for images.</summary>
        public static byte[] Download(string url)
        {
            Start();
            using (var response = WebRequest.Create(url).GetResponse())
            using (var memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                return memory.ToArray();
            }
        }

        private class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var target = new Uri(Environment.GetEnvironmentVariable("PHOTO_SERVICE_URL"));
                return WebRequest.Create(new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri);
            }
        }
    }
}
