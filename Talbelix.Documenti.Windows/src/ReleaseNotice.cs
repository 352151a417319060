/*
 * Fetches a signed release notice and returns the version it names for Windows x64. FetchAsync
 * sends a no-cache GET to Feed and passes the body to Read. Read checks an ECDSA signature against
 * the embedded key before it parses any JSON. Every rejected input throws rather than returning
 * null.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Talbelix.Documenti.Windows;
internal static class ReleaseNotice{
 internal const string Feed="https://software.example/wp-content/uploads/syvolor/release-v1.txt";
 internal const string Download="https://software.example/syvolor/#scarica";
 /// <summary>
 /// Imported into a new ECDsa instance on each call to Read.
 /// </summary>
 const string PublicKey="-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUlmSz1wQB32CNB6h3hKxDxjXs3MD\nXwGjB1HNoRimQatDNRy4LiVpBkhapJ4CzZsvsak3erxbo3uWZQKLhpSLJA==\n-----END PUBLIC KEY-----";
 /// <summary>
 /// Redirects and cookies are off, and responses over 4096 bytes fail, matching the envelope size
 /// limit in Read.
 /// </summary>
 static readonly HttpClient Client=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(6),MaxResponseContentBufferSize=4096};
 /// <summary>
 /// The cache headers ask for a fresh notice. Any non-success status throws instead of reading a
 /// body.
 /// </summary>
 internal static async Task<Version?> FetchAsync(){using var request=new HttpRequestMessage(HttpMethod.Get,Feed);request.Headers.CacheControl=new(){NoCache=true,NoStore=true};using var response=await Client.SendAsync(request).ConfigureAwait(false);response.EnsureSuccessStatusCode();return Read(await response.Content.ReadAsStringAsync().ConfigureAwait(false),"windows-x64");}
 /// <summary>
 /// The envelope is "payload.signature", both base64, with a DER-encoded SHA-256 signature. A
 /// missing property throws from GetProperty. The version needs exactly three parts, since
 /// Build&gt;=0 and Revision==-1. The round-trip ToString check rejects forms such as "2.01.3",
 /// which would print as "2.1.3".
 /// </summary>
 internal static Version Read(string envelope,string platform){if(envelope.Length>4096)throw new FormatException();var parts=envelope.Trim().Split('.');if(parts.Length!=2)throw new FormatException();var payload=Convert.FromBase64String(parts[0]);using var key=ECDsa.Create();key.ImportFromPem(PublicKey);if(!key.VerifyData(payload,Convert.FromBase64String(parts[1]),HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))throw new CryptographicException();using var document=JsonDocument.Parse(payload,new(){MaxDepth=4});var root=document.RootElement;if(root.GetProperty("schema").GetInt32()!=1||root.GetProperty("channel").GetString()=="beta")throw new FormatException();var value=root.GetProperty(platform).GetString()??"";return Version.TryParse(value,out var version)&&version.Build>=0&&version.Revision==-1&&version.ToString()==value?version:throw new FormatException();}
}
