// The outside servers' stand-ins, the geocoder and the story service, as one web program bound to 127.0.0.1 (port 5080
// unless --urls says otherwise).
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>The servers' web application, not yet started.</summary>
        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }
            WebApplication app = builder.Build();
            Geocoder.Map(app, Gazetteer.Load(Path.Combine(AppContext.BaseDirectory, "gazetteer.csv")));
            StoryServer.Map(app);
            return app;
        }
    }
}
