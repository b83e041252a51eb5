/*
 * Serves two endpoints: one issues RS256-signed JWTs from a PFX certificate's private key, and the
 * other, which requires that bearer token, builds a file by appending each posted chunk to a temp
 * file named after the client's file GUID. Each upload request first deletes .tmp files untouched
 * for an hour. It then checks that the temp path stays inside the configured upload directory,
 * appends the chunk, and returns the temp and original names once the last chunk arrives. Chunks
 * are appended in arrival order, so the client must send them one after another.
 */
namespace devextreme_chunkUploadingCore.Controllers
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.IdentityModel.Tokens;
    using Microsoft.Extensions.Configuration;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IdentityModel.Tokens.Jwt;
    using System.IO;
    using System.Security.Claims;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    [ApiController]
    [Route("[controller]")]
    public class FileUploaderController : ControllerBase
    {
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly IConfiguration _config;
        /// <summary>
        /// Static, so the count is shared by every controller instance; it rises only when the log
        /// file already exists and triggers a size check after 10,000 appends.
        /// </summary>
        private static int logfileFois;
        public FileUploaderController(IHostingEnvironment hostingEnvironment, IConfiguration config)
        {
            _hostingEnvironment = hostingEnvironment;
            _config = config;
        }

        public class UserLogin
        {
            public string Username { get; set; }
        }

        [HttpPost]
        [Route("/GenerateUploadMediasToken")]
        public IActionResult GenerateUploadMediasToken([FromBody] UserLogin userLogin)
        {
            string token = createToken(userLogin.Username);
            return Ok(new { Token = token });
        }

        [HttpPost]
        [Authorize]
        [Route("/UploadChunk")]
        public ActionResult UploadChunk(IFormFile file, [FromForm] string chunkMetadata)
        {
            string resultDownLoadFileNameGUID = "";
            string resultDownLoadFileNameOriginal = "";

            string uploadDirectory = _config.GetValue<string>("UploadDirectory");

            // Runs before this chunk is written, so an upload idle for over 60 minutes loses its
            // partial temp file, and its next chunk starts a fresh one.
            RemoveTempFilesAfterDelay(uploadDirectory, TimeSpan.FromMinutes(60));

            try
            {
                if (!string.IsNullOrEmpty(chunkMetadata))
                {
                    ChunkMetadata metaData = JsonConvert.DeserializeObject<ChunkMetadata>(chunkMetadata);

                    if (metaData != null)
                    {
                        // The GUID names the temp file, so uploads of different files write to
                        // different files; the check below rejects a GUID that resolves outside
                        // the directory.
                        string tempFilePath = Path.Combine(uploadDirectory, metaData.FileGuid + ".tmp");

                        if (!IsInsideDirectory(uploadDirectory, tempFilePath))
                        {
                            return BadRequest(new { Success = false, Message = "Upload failed." });
                        }

                        if (!Directory.Exists(uploadDirectory))
                        {
                            Directory.CreateDirectory(uploadDirectory);
                        }

                        //File already uploaded??
                        if (System.IO.File.Exists(Path.Combine(uploadDirectory, metaData.FileName)))
                        {
                            return BadRequest(new { Success = false, Message = "File is already exists." });
                        }

                        // The first chunk creates the temp file and each later chunk lands at its
                        // end.
                        AppendContentToFile(tempFilePath, file);


                        // Last chunk?
                        if (metaData.Index == metaData.TotalCount - 1)
                        {
                            resultDownLoadFileNameGUID = metaData.FileGuid + ".tmp";
                            resultDownLoadFileNameOriginal = metaData.FileName;

                            return Ok(new { Success = true, Message = "File uploaded successfully.", downLoadFileNameGUID = resultDownLoadFileNameGUID, downLoadFileName = resultDownLoadFileNameOriginal });
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including malformed metadata JSON or a write error, gives this same
                // generic 400 response.
                return BadRequest(new { Success = false, Message = "Upload failed." });
            }

            return Ok();
        }

        /// <summary>
        /// Appends a timestamped line to a fixed log file. When the counter passes 10,000, a file
        /// over 5,242,880 bytes is deleted and AppendText starts a new one. All I/O errors are
        /// swallowed, so logging never interrupts token creation.
        /// </summary>
        private void AjouteDebug(string mes)
        {
            try
            {
                StreamWriter sw;
                string path2 = "c:\\braralin\\webaccessAPI\\LogUpload.txt";
                if (System.IO.File.Exists(path2))
                {
                    logfileFois++;
                    if (logfileFois > 10000)
                    {
                        logfileFois = 0;
                        long logfileSize = 0;
                        FileInfo fileobj = new FileInfo(path2);
                        logfileSize = fileobj.Length;
                        if (logfileSize > 5242880) //it's more than 5 MB
                            System.IO.File.Delete(path2);
                    }
                    sw = System.IO.File.AppendText(path2);
                }
                else
                {
                    sw = System.IO.File.CreateText(path2);
                }

                sw.WriteLine(DateTime.Now.ToString() + ":" + mes);
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes .tmp files whose last write time plus the delay is before now. For example, with
        /// 60 minutes, a file last written at 10:00 UTC goes once the clock passes 11:00. A missing
        /// directory is skipped.
        /// </summary>
        private void RemoveTempFilesAfterDelay(string path, TimeSpan delay)
        {
            var directory = new DirectoryInfo(path);

            if (directory.Exists)
            {
                foreach (var tempFile in directory.GetFiles("*.tmp")
                                                  .Where(f => f.LastWriteTimeUtc.Add(delay) < DateTime.UtcNow))
                {
                    tempFile.Delete();
                }
            }
        }

        /// <summary>
        /// Lowercases the name so matching ignores case, then throws a plain Exception unless one
        /// of the four image extensions is found.
        /// </summary>
        private void CheckFileExtensionValid(string fileName)
        {
            fileName = fileName.ToLower();
            string[] allowedFileExtensions = new string[] { ".jpg", ".jpeg", ".gif", ".png" };
            var isFileValid = allowedFileExtensions.Any(ext => fileName.LastIndexOf(ext) > -1);
            if (!isFileValid)
            {
                throw new Exception("Not allowed file extension");
            }
        }

        /// <summary>
        /// The limit is 4,000,000 bytes, in decimal units rather than 4 MiB.
        /// </summary>
        private void CheckMaxFileSize(FileStream stream)
        {
            if (stream.Length > 4 * 1000 * 1000)
            {
                throw new Exception("File is too large");
            }
        }

        /// <summary>
        /// File.Copy without overwrite throws if the target name already exists in the upload
        /// directory.
        /// </summary>
        private void ProcessUploadedFile(string tempFilePath, string fileName)
        {
            string uploadDirectory = _config.GetValue<string>("UploadDirectory");

            System.IO.File.Copy(tempFilePath, Path.Combine(uploadDirectory, fileName));
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares prefixes, ignoring case. The appended
        /// separator keeps sibling folders from matching: base /data/up becomes /data/up/, so
        /// /data/upx/a.tmp is rejected while /data/up/a.tmp passes.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            string basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// FileMode.Append creates the file if it is missing and writes at its end; the using block
        /// releases the handle before the next chunk request reopens it.
        /// </summary>
        private void AppendContentToFile(string path, IFormFile content)
        {
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write))
            {
                content.CopyTo(stream);
            }
        }


        /// <summary>
        /// Signs with the private key of the PFX at applicationDir/pfxName, opened with the
        /// Jwt:secretKey value as its password; Startup validates with the public key of the same
        /// file. The token lasts 24 hours, or two years when infinite is true. Its claims are the
        /// name, a fresh GUID as jti, an optional GivenName, and admin as NameIdentifier. Returns
        /// "" if no private key is found or anything throws.
        /// </summary>
        private string createToken(string username, bool infinite = false, string logasName = "", int admin = 0)
        {
            try
            {
                RsaSecurityKey signingKey = null;

                string applicationPassword = _config.GetValue<string>("Jwt:secretKey");
                string pfxName = _config.GetValue<string>("pfxName");
                string pfxFilepath = Path.Combine(_config.GetValue<string>("applicationDir"), pfxName);
                X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.Exportable;

                X509Certificate2 cert = new X509Certificate2(pfxFilepath, applicationPassword, keyStorageFlags);

                if (cert == null)
                    AjouteDebug("createToken2 cert is null");
                else
                {
                    RSA r = cert.GetRSAPrivateKey();
                    if (r == null)
                        AjouteDebug("createToken2 r=null");
                    else
                        signingKey = new RsaSecurityKey(r);
                }

                if (signingKey == null)
                    return "";

                var now = DateTime.UtcNow;
                DateTime expire = DateTime.UtcNow.AddHours(24);
                if (infinite == true)
                    expire = DateTime.UtcNow.AddYears(2);

                var tokenHandler = new JwtSecurityTokenHandler();

                var claims = new List<Claim>()
                {
                    new Claim(ClaimTypes.Name, username),
                    new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                };
                if (logasName != "")
                    claims.Add(new Claim(ClaimTypes.GivenName, logasName));
                claims.Add(new Claim(ClaimTypes.NameIdentifier, admin.ToString()));

                var subject = new ClaimsIdentity();
                subject.AddClaims(claims);


                SigningCredentials signingCredentials = new SigningCredentials
                    (signingKey, SecurityAlgorithms.RsaSha256Signature);


                // Issuer and audience come from the same Jwt settings Startup validates against,
                // so a mismatch makes every issued token fail.
                var jwtToken = tokenHandler.CreateJwtSecurityToken(
                    issuer: _config.GetValue<string>("Jwt:Issuer"),
                    audience: _config.GetValue<string>("Jwt:Audience"),
                    subject: subject,
                    notBefore: now,
                    expires: expire,
                    signingCredentials: signingCredentials);


                var tokenString = tokenHandler.WriteToken(jwtToken);
                return tokenString;
            }
            catch (Exception e)
            {
                AjouteDebug("createToken2 Exception error:" + e.Message.ToString());
            }
            return "";
        }
    }
}
