/*
 * Checks the hosting setup rather than the upload logic: that the Swagger document describes both
 * routes and the bearer scheme, and that CORS preflights succeed only for the configured client
 * origin.
 */
namespace devextreme_chunkUploadingCore.Tests
{
    using System.Net.Http;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Xunit;

    public class StartTests : IClassFixture<ServiceFactory>
    {
        private readonly HttpClient _client;

        public StartTests(ServiceFactory factory)
        {
            // xUnit builds a new class instance for each test, so each test gets its own client
            // over the one shared server.
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task SwaggerListsBothRoutesAndTheBearerScheme()
        {
            using var json = JsonDocument.Parse(await _client.GetStringAsync("/swagger/v1/swagger.json"));
            var paths = json.RootElement.GetProperty("paths");
            Assert.True(paths.TryGetProperty("/GenerateUploadMediasToken", out _));
            Assert.True(paths.TryGetProperty("/UploadChunk", out _));
            Assert.True(json.RootElement.GetProperty("components").GetProperty("securitySchemes").TryGetProperty("Bearer", out _));
        }

        [Theory]
        [InlineData("http://localhost:4200", true)]
        [InlineData("http://localhost:4300", false)]
        public async Task CorsPreflightAllowsOnlyTheClientOrigins(string origin, bool allowed)
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/UploadChunk");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "POST");
            var response = await _client.SendAsync(request);
            // Access-Control-Allow-Origin in the reply is the sign that the origin was accepted,
            // so its presence alone decides the outcome for each origin.
            Assert.Equal(allowed, response.Headers.Contains("Access-Control-Allow-Origin"));
        }
    }
}
