using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ServerStandIn;
using Xunit;

namespace DalveLio.Tests
{
    /// <summary>
    /// Starts the stand-in server in-process on a free loopback port, serving a copy of its data
    /// folder, for the tests of one class.
    /// </summary>
    public class ServerFixture : IAsyncLifetime
    {
        public WebApplication App { get; private set; }

        public string Url { get; private set; }

        public string DataPath { get; } = Path.Combine(Path.GetTempPath(), "dalvelio-server-" + Guid.NewGuid().ToString("N"));

        public Recorder Recorder => App.Services.GetRequiredService<Recorder>();

        public virtual string[] Settings => Array.Empty<string>();

        /// <summary>
        /// The big-data events the stand-in's Kinesis got on the stream of the default credential
        /// provider, in order.
        /// </summary>
        public IEnumerable<JsonElement> KinesisEvents() => File.ReadAllLines(Path.Combine(DataPath, "kinesis", "lwi_unauth_prod.jsonl"))
            .Select(line => JsonDocument.Parse(JsonDocument.Parse(line).RootElement.GetProperty("Data").GetString()).RootElement);

        public async Task InitializeAsync()
        {
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "data"), DataPath);
            var args = new[] { "--urls", "http://127.0.0.1:0", "--DataPath", DataPath };
            App = StandInServer.Build([.. args, .. Settings]);
            await App.StartAsync();
            Url = App.Address();
        }

        public async Task DisposeAsync()
        {
            await App.DisposeAsync();
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
