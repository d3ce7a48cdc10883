// Part of the server stand-in (stubs/ServerStandIn): the catalogue servers, not the real services.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace ServerStandIn
{
    /// <summary>
    /// The catalogue servers DalveLio.Core downloads from, each answering from the data folder:
    /// GET discovery/{endpoint} (data/discovery/{endpoint}.json), GET manifests/{id}
    /// (data/manifests/{id}.json), GET stat/apps (data/stat/apps.json), GET
    /// devices/{vid}/{pid}/{eid}/{lid} (data/devices/{vid}-{pid}-{eid}-{lid}.json), and the files
    /// under data/files and data/detectmanager (GET and HEAD, with ranges). "{server}" in a JSON
    /// file becomes this server's address as the request reached it, so its URLs lead back here.
    /// A file that is not there is a 404.
    /// </summary>
    public static class CatalogueRoutes
    {
        public static void Map(WebApplication app)
        {
            var data = app.Services.GetRequiredService<DataFolder>();

            app.MapGet("discovery/{endpoint}", (HttpContext context, string endpoint) => Json(context, data.Combine("discovery", endpoint + ".json")));
            app.MapGet("manifests/{id}", (HttpContext context, string id) => Json(context, data.Combine("manifests", id + ".json")));
            app.MapGet("stat/apps", (HttpContext context) => Json(context, data.Combine("stat", "apps.json")));
            app.MapGet("devices/{vid}/{pid}/{eid}/{lid}", (HttpContext context, string vid, string pid, string eid, string lid) =>
                Json(context, data.Combine("devices", $"{vid}-{pid}-{eid}-{lid}.json")));

            foreach (var folder in new[] { "files", "detectmanager" })
            {
                Directory.CreateDirectory(data.Combine(folder));
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(data.Combine(folder)),
                    RequestPath = "/" + folder,
                    ServeUnknownFileTypes = true,
                });
            }
        }

        private static IResult Json(HttpContext context, string path)
        {
            if (!File.Exists(path))
            {
                return Results.NotFound();
            }

            var server = $"{context.Request.Scheme}://{context.Request.Host}";
            return Results.Text(File.ReadAllText(path).Replace("{server}", server), "application/json");
        }
    }
}
