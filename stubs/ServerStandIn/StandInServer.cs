// Part of the server stand-in (stubs/ServerStandIn) for the servers DalveLio talks to.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ServerStandIn
{
    /// <summary>
    /// Builds the stand-in server. Settings (command line or environment): --urls, --DataPath
    /// (the folder served, "data" beside the program by default), and the per-route settings
    /// each route file names.
    /// </summary>
    public static class StandInServer
    {
        public static WebApplication Build(params string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory,
            });
            var dataPath = builder.Configuration["DataPath"] ?? Path.Combine(AppContext.BaseDirectory, "data");
            builder.Services.AddSingleton(new Recorder());
            builder.Services.AddSingleton(new DataFolder(dataPath));

            var app = builder.Build();
            var recorder = app.Services.GetRequiredService<Recorder>();
            app.Use(async (context, next) =>
            {
                await recorder.RecordAsync(context.Request);
                await next();
            });
            AnalyticsRoutes.Map(app);
            CatalogueRoutes.Map(app);
            BigDataRoutes.Map(app);
            return app;
        }

        /// <summary>
        /// The first address the started server listens on, e.g. http://127.0.0.1:5123.
        /// </summary>
        public static string Address(this WebApplication app)
        {
            return app.Urls.First().TrimEnd('/');
        }
    }
}
