/*
 * Drives /UploadChunk end to end. Each chunk's metadata is serialized as JSON into a multipart
 * form beside the chunk bytes, and results are read back from the upload folder. All tests share
 * one server and one folder through the fixture, so each test uses its own file names and GUIDs.
 * The tests cover reassembly, the token requirement, refused metadata and cleanup of old temporary
 * files.
 */
namespace devextreme_chunkUploadingCore.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Xunit;

    public class UploadTests : IClassFixture<ServiceFactory>
    {
        private readonly ServiceFactory _factory;
        private readonly HttpClient _client;

        public UploadTests(ServiceFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        /// <summary>
        /// FileSize and FileType are fixed at 0 and empty; the tests vary only the index, count,
        /// name and GUID.
        /// </summary>
        private static string Metadata(int index, int totalCount, string fileName, string fileGuid) =>
            JsonSerializer.Serialize(new { Index = index, TotalCount = totalCount, FileSize = 0, FileName = fileName, FileType = "", FileGuid = fileGuid });

        private async Task<HttpResponseMessage> SendChunk(string token, byte[] chunk, string chunkMetadata)
        {
            var form = new MultipartFormDataContent();
            // The file part is named "file" with file name "blob", and the metadata travels as a
            // plain text part named "chunkMetadata".
            form.Add(new ByteArrayContent(chunk), "file", "blob");
            form.Add(new StringContent(chunkMetadata), "chunkMetadata");
            var request = new HttpRequestMessage(HttpMethod.Post, "/UploadChunk") { Content = form };
            // A null token sends no Authorization header, which is how the anonymous case is
            // built.
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return await _client.SendAsync(request);
        }

        private static async Task<JsonElement> Body(HttpResponseMessage response) =>
            JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        [Fact]
        public async Task AFileSentInThreeChunksComesOutWhole()
        {
            string token = await ServiceFactory.TokenFor(_client, "alice");
            var bytes = new byte[30000];
            // Seed 1 makes the random content the same on every run.
            new Random(1).NextBytes(bytes);
            for (int i = 0; i < 3; i++)
            {
                // The ranges give 0..10000, 10000..20000 and 20000..30000, and each send is
                // awaited before the next, so the chunks arrive in index order.
                var response = await SendChunk(token, bytes[(i * 10000)..((i + 1) * 10000)], Metadata(i, 3, "whole.bin", "whole"));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                if (i < 2)
                {
                    // Chunks before the last return an empty 200 body.
                    Assert.Equal("", await response.Content.ReadAsStringAsync());
                }
                else
                {
                    var body = await Body(response);
                    // The stored name is the GUID plus ".tmp", and the original file name is
                    // echoed back separately.
                    Assert.Equal("whole.tmp", body.GetProperty("downLoadFileNameGUID").GetString());
                    Assert.Equal("whole.bin", body.GetProperty("downLoadFileName").GetString());
                }
            }
            // Byte-for-byte equality shows that the three chunks were appended in order into
            // whole.tmp.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_factory.UploadDirectory, "whole.tmp")));
        }

        [Fact]
        public async Task WithoutATokenTheAnswerIs401()
        {
            var response = await SendChunk(null, new byte[1], Metadata(0, 1, "anonymous.bin", "anonymous"));
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task BadChunksAreRefused()
        {
            string token = await ServiceFactory.TokenFor(_client, "alice");
            Directory.CreateDirectory(_factory.UploadDirectory);
            File.WriteAllText(Path.Combine(_factory.UploadDirectory, "taken.bin"), "");
            var cases = new[]
            {
                (Metadata(0, 1, "outside.bin", "../outside"), "Upload failed."),
                (Metadata(0, 1, "taken.bin", "taken"), "File is already exists."),
                ("not json", "Upload failed."),
            };
            foreach (var (chunkMetadata, message) in cases)
            {
                var response = await SendChunk(token, new byte[1], chunkMetadata);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal(message, (await Body(response)).GetProperty("message").GetString());
            }
            Assert.False(File.Exists(Path.Combine(_factory.Root, "outside.tmp")));
            Assert.False(File.Exists(Path.Combine(_factory.UploadDirectory, "taken.tmp")));
        }

        [Fact]
        public async Task StaleTempFilesAreRemovedOnTheNextUpload()
        {
            string token = await ServiceFactory.TokenFor(_client, "alice");
            Directory.CreateDirectory(_factory.UploadDirectory);
            string stale = Path.Combine(_factory.UploadDirectory, "stale.tmp");
            string fresh = Path.Combine(_factory.UploadDirectory, "fresh.tmp");
            File.WriteAllText(stale, "");
            File.WriteAllText(fresh, "");
            // Backdating by two hours makes stale.tmp old, while fresh.tmp keeps the current time.
            File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddHours(-2));
            // Only the first of two chunks is sent and the response is ignored; the test looks
            // only at what happened to the existing temporary files.
            await SendChunk(token, new byte[1], Metadata(0, 2, "next.bin", "next"));
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
        }
    }
}
