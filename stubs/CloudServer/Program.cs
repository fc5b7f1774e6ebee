// Stand-in for the product's cloud web API (the server 001 DecryptFiles, 006 ObnoRa and 013 WorklistAssistant
// call over HTTP with JSON). The real server can't be had; this one keeps users, masters, teams and encounters in
// memory, loaded from the JSON data file named on its command line, and computes each answer from the request and
// that store. Start: CloudServer --urls http://127.0.0.1:PORT --data cloud-data.json
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace CloudServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFile = null;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--data")
                    dataFile = args[i + 1];
            var builder = WebApplication.CreateBuilder(args);
            // It listens on 127.0.0.1 only: every address --urls (or ASPNETCORE_URLS) names must be that one.
            var urls = builder.Configuration["urls"];
            if (dataFile == null || !File.Exists(dataFile) || string.IsNullOrEmpty(urls) || urls.Split(';').Any(u =>
                    !Uri.TryCreate(u.Trim(), UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1"))
            {
                Console.Error.WriteLine("usage: CloudServer --urls http://127.0.0.1:PORT --data FILE.json");
                return 2;
            }

            builder.Services.ConfigureHttpJsonOptions(o => CloudStore.SetJsonOptions(o.SerializerOptions));
            var app = builder.Build();

            var store = CloudStore.Load(dataFile);
            store.MapRoutes(app);
            app.Run();
            return 0;
        }
    }
}
