/*
 * Exercises token issuance through the HTTP route and the lifetime check by calling Startup
 * directly.
 */
namespace devextreme_chunkUploadingCore.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Xunit;

    public class TokenTests : IClassFixture<ServiceFactory>
    {
        private readonly ServiceFactory _factory;
        private readonly HttpClient _client;

        public TokenTests(ServiceFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task EachUserGetsASignedTokenWithTheirNameForADay()
        {
            var config = _factory.Services.GetRequiredService<IConfiguration>();
            var ids = new List<string>();
            foreach (var user in new[] { "alice", "bob" })
            {
                // ReadJwtToken only decodes the token and does not validate its signature, so the
                // claims are seen exactly as the server wrote them.
                var token = new JwtSecurityTokenHandler().ReadJwtToken(await ServiceFactory.TokenFor(_client, user));
                Assert.Equal("RS256", token.Header.Alg);
                Assert.Equal(user, token.Claims.Single(c => c.Type == "unique_name").Value);
                // Every token carries "0" as its name identifier, whatever the user.
                Assert.Equal("0", token.Claims.Single(c => c.Type == "nameid").Value);
                Assert.Equal(config["Jwt:Issuer"], token.Issuer);
                Assert.Equal(config["Jwt:Audience"], token.Audiences.Single());
                // A one-second window on either side of 24 hours absorbs rounding from
                // whole-second timestamps.
                Assert.InRange(token.ValidTo - token.ValidFrom, TimeSpan.FromHours(24) - TimeSpan.FromSeconds(1), TimeSpan.FromHours(24) + TimeSpan.FromSeconds(1));
                ids.Add(token.Id);
            }
            // Distinct jti values show that each token gets its own id, even for back-to-back
            // requests.
            Assert.NotEqual(ids[0], ids[1]);
        }

        [Fact]
        public async Task ABodyWithoutUsernameGetsAnEmptyToken()
        {
            var response = await _client.PostAsJsonAsync("/GenerateUploadMediasToken", new { });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Without a username the route still answers 200, with an empty token string rather
            // than an error.
            Assert.Equal("{\"token\":\"\"}", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public void LifetimeValidatorAcceptsOnlyAFutureExpiry()
        {
            // Startup is built from an empty configuration, so the validator is called with no
            // running host.
            var startup = new Startup(new ConfigurationBuilder().Build());
            // The second argument is the expiry; a missing expiry is rejected, and so is one a
            // minute in the past.
            Assert.False(startup.LifetimeValidator(null, null, null, null));
            Assert.False(startup.LifetimeValidator(null, DateTime.UtcNow.AddMinutes(-1), null, null));
            Assert.True(startup.LifetimeValidator(null, DateTime.UtcNow.AddMinutes(1), null, null));
        }
    }
}
