/*
 * Runs the application in memory for tests, pointing its upload folder at a temporary directory
 * unique to each factory instance and deleting that directory on disposal. TokenFor is the shared
 * way test classes get a bearer token over HTTP before calling protected routes.
 */
namespace devextreme_chunkUploadingCore.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Mvc.Testing;
    using Microsoft.Extensions.Configuration;

    // Hosts the real Program/Startup with a fresh upload folder and the development certificate shipped in src/.
    public class ServiceFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each factory instance gets a
        /// folder of its own.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "BackEnd.Tests." + Guid.NewGuid().ToString("N"));

        public string UploadDirectory => Path.Combine(Root, "uploads");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["UploadDirectory"] = UploadDirectory,
                ["applicationDir"] = context.HostingEnvironment.ContentRootPath,
            }));
        }

        public static async Task<string> TokenFor(HttpClient client, string username)
        {
            // The status code is not checked; a reply that is not JSON or lacks "token" makes
            // Parse or GetProperty throw below.
            var response = await client.PostAsJsonAsync("/GenerateUploadMediasToken", new { username });
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return json.RootElement.GetProperty("token").GetString();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the host first means the server no longer writes uploads while the folder
            // tree is deleted.
            base.Dispose(disposing);
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }
}
