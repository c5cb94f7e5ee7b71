// Stand-in for the photo service: the host that serves sign-in, the data API and image downloads.
namespace PicasaServer
{
    using System.Collections.Generic;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>Starts the service in-process (e.g. "--urls http://127.0.0.1:0"); StopAsync ends it.</summary>
        public static WebApplication Start(string[] args)
        {
            var app = Build(args);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public static WebApplication Build(string[] args)
        {
            var accounts = new Accounts(Values(args, "--user"), Values(args, "--contact"));
            var store = new PhotoStore(accounts);
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSingleton(accounts);
            var app = builder.Build();
            app.MapPost("/accounts/ClientLogin", async (HttpRequest request) => accounts.Login(await request.ReadFormAsync()));
            app.MapGet("/accounts/Captcha", (string ctoken) => accounts.Captcha(ctoken));
            app.MapGet("/media/{kind}/{id}/{**rest}", (string kind, string id) => store.Image(kind, id));
            app.Map("/data/{**path}", (HttpContext context, string path) => store.Handle(context, path));
            return app;
        }

        private static List<string> Values(string[] args, string name)
        {
            var values = new List<string>();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == name)
                {
                    values.Add(args[i + 1]);
                }
            }

            return values;
        }
    }
}
