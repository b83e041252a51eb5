/*
 * Configures services and the request pipeline. It sets up JWT bearer authentication that checks
 * RS256 signatures against the public key of the PFX the controller signs with, a CORS policy for
 * two local origins, and Swagger with a Bearer header scheme. Requests then pass through Swagger,
 * CORS, static files, routing, authentication, authorization and controller endpoints, in that
 * order.
 */
namespace devextreme_chunkUploadingCore
{
    using System;
    using Microsoft.AspNetCore.Authentication.JwtBearer;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.IdentityModel.Tokens;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.AspNetCore.Cors.Infrastructure;
    using Microsoft.AspNetCore.Http;

    public class Startup
    {
        /// <summary>
        /// Policy name shared by AddCors and UseCors; both must use the same string.
        /// </summary>
        private static readonly string AllowedOrigins = "_allowedOrigins";

        #region view

        public Startup(IConfiguration configuration)
        {
            _config = configuration;
        }

        private IConfigurationRoot Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();

            // Add Jwt
            var signingKey = new SymmetricSecurityKey(
                System.Text.Encoding.Default.GetBytes(_config.GetValue<string>("Jwt:secretKey")));

            // The PFX password is the same Jwt:secretKey value the controller uses; only the
            // public key is taken, which is enough to check signatures.
            string applicationPassword = _config.GetValue<string>("Jwt:secretKey");
            string pfxName = _config.GetValue<string>("pfxName");
            string pfxFilepath = System.IO.Path.Combine(_config.GetValue<string>("applicationDir"), pfxName);
            X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable;
            // The certificate loads while services are configured, so a missing file or wrong
            // password stops the host from building.
            X509Certificate2 cert = new X509Certificate2(pfxFilepath, applicationPassword, keyStorageFlags);
            RSA rsa = cert.GetRSAPublicKey();
            RsaSecurityKey key = new RsaSecurityKey(rsa);

            services.AddAuthentication(x =>
            {
                x.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                x.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            }).AddJwtBearer(x =>
            {
                // Allows non-HTTPS metadata addresses; SaveToken keeps the raw bearer token in the
                // authentication properties.
                x.RequireHttpsMetadata = false;
                x.SaveToken = true;
                // Issuer and audience must equal the values the controller writes into each token;
                // the custom LifetimeValidator below replaces the built-in expiry check.
                x.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidAudience = _config.GetValue<string>("Jwt:Audience"),
                    ValidIssuer = _config.GetValue<string>("Jwt:Issuer"),
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    LifetimeValidator = this.LifetimeValidator,
                    IssuerSigningKey = key,
                };
            });

            services.AddCors(options =>
            {
                options.AddPolicy(AllowedOrigins,
                    builder =>
                    {
                        // Only these two origins may make cross-origin calls, with any header and
                        // method.
                        builder.WithOrigins("http://localhost:5000",
                            "http://localhost:4200") // Add your client's URL(s) here
                            .AllowAnyHeader()
                            .AllowAnyMethod();
                    });
            });

            services.AddControllers();
            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "Upload files API", Version = "v1" });

                // Defines a header named Authorization so the Swagger UI can send the bearer
                // token.
                c.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                    Scheme = "Bearer",
                    BearerFormat = "JWT",
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                    Description = "Upload files API"
                });
                // Refers to the definition by the Id "Bearer", which must match the name given
                // above, and applies it to every operation; the empty array lists no scopes.
                c.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
                {
                    {
                        new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                        {
                            Reference = new Microsoft.OpenApi.Models.OpenApiReference
                            {
                                Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                Id = "Bearer"
                            }
                        },
                        new string[] {}
                    }
                });
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The JSON path matches the "v1" document registered in ConfigureServices, and the UI
            // is served under /swagger.
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "My API V1");
                c.RoutePrefix = "swagger"; // Set the relative path to Swagger UI
            });

            // CORS comes before authentication, so preflight requests from allowed origins are
            // answered without a token.
            app.UseCors(AllowedOrigins);
            app.UseStaticFiles();
            app.UseRouting();

            // Authentication sits between routing and endpoints and before authorization, so the
            // [Authorize] check on the upload endpoint sees the validated user.
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints => { endpoints.MapControllers(); });
        }

        #endregion


        #region helpers

        /// <summary>
        /// Accepts a token only while it has an expiry later than the current UTC time; a token
        /// with no expiry is rejected, and notBefore is not consulted.
        /// </summary>
        public bool LifetimeValidator(DateTime? notBefore, DateTime? expires, SecurityToken securityToken,
            TokenValidationParameters validationParameters)
        {
            if (expires != null)
            {
                var now = DateTime.UtcNow;
                if (now < expires)
                {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Configuration injected through the constructor and read by ConfigureServices.
        /// </summary>
        public IConfiguration _config { get; }

        #endregion
    }
}
