/*
 * Checks a signed update envelope, checks the downloaded installer against it, and opens update
 * downloads over HTTPS. VerifyEnvelope turns envelope bytes into a SignedUpdate only after the RSA
 * signature over the embedded payload holds and every manifest field passes its format check.
 * OpenVerifiedFileAsync then checks a local installer's length and SHA-256 against that
 * SignedUpdate. It returns the still-open stream rewound to the start. HttpUpdateTransport fetches
 * from one fixed host and path prefix and wraps the result in an UpdateResponse, whose Dispose
 * releases the body, the cancellation hook and the response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElveLia
{
    /// <summary>
    /// Holds only values that VerifyEnvelope has already checked, so consumers can compare a
    /// download against them without parsing again.
    /// </summary>
    sealed class SignedUpdate
    {
        /// <summary>
        /// 64 MiB, i.e. 67,108,864 bytes; a signed size of 67,108,865 is rejected.
        /// </summary>
        internal const long MaximumSize = 64L * 1024 * 1024;
        internal readonly string Version;
        internal readonly string FileName;
        /// <summary>
        /// Always 64 lowercase hex characters, because VerifyEnvelope lowercases it before
        /// construction.
        /// </summary>
        internal readonly string Sha256;
        internal readonly string ReleasedAt;
        /// <summary>
        /// The whole envelope text, signature included, decoded from the same bytes that were
        /// verified.
        /// </summary>
        internal readonly string EnvelopeJson;
        internal readonly long Size;

        internal SignedUpdate(string version, string filename, long size, string sha256, string releasedAt, string envelope)
        {
            Version = version;
            FileName = filename;
            Size = size;
            Sha256 = sha256;
            ReleasedAt = releasedAt;
            EnvelopeJson = envelope;
        }
    }

    static class UpdateValidation
    {
        /// <summary>
        /// Accepts exactly three dot-separated decimal parts with no leading zeros, such as
        /// "1.10.0"; "01.2.3", "1.2" and "1.2.3-beta" fail the pattern.
        /// </summary>
        internal static int[] VersionParts(string value)
        {
            // The 32-character cap bounds the regex input before any parsing.
            if (value == null || value.Length > 32 || !Regex.IsMatch(value, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z"))
            {
                throw new InvalidDataException("Versão de atualização inválida.");
            }
            var pieces = value.Split('.');
            int[] numbers = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // The pattern allows any number of digits, so a part like "99999999999" still
                // matches and fails here only through int overflow.
                if (!int.TryParse(pieces[i], NumberStyles.None,
                    CultureInfo.InvariantCulture, out numbers[i]))
                {
                    throw new InvalidDataException("Versão de atualização inválida.");
                }
            }
            return numbers;
        }

        /// <summary>
        /// Compares major, then minor, then patch, and stops at the first difference. For "1.10.0"
        /// against "1.9.5", index 1 gives 10 &gt; 9, so the result is true. Equal versions return
        /// false, and a malformed version on either side throws.
        /// </summary>
        internal static bool IsNewer(string candidate, string current)
        {
            int[] left = VersionParts(candidate);
            int[] right = VersionParts(current);
            for (int i = 0; i < 3; i++)
            {
                if (left[i] != right[i])
                {
                    return left[i] > right[i];
                }
            }
            return false;
        }

        internal static SignedUpdate VerifyEnvelope(byte[] envelopeBytes, string publicKey)
        {
            // Caps the raw envelope at 32 KiB, the same limit JsonObject sets for MaxJsonLength.
            if (envelopeBytes == null || envelopeBytes.Length == 0 || envelopeBytes.Length > 32 * 1024)
            {
                throw new InvalidDataException("Manifesto de atualização inválido.");
            }
            var envelope = JsonObject(envelopeBytes);
            // RequireKeys also rejects extra keys, so the envelope must hold exactly these two.
            RequireKeys(envelope, "payload", "signature");
            string payload = Text(envelope, "payload");
            string signature = Text(envelope, "signature");
            if (payload.Length == 0 || payload.Length > 16 * 1024 ||
                signature.Length == 0 || signature.Length > 1024)
            {
                throw new InvalidDataException("Manifesto de atualização inválido.");
            }
            // Signature and payload must be canonical Base64, so the bytes checked are exactly the
            // ones the text encodes.
            byte[] payloadBytes = StrictBase64(payload);
            byte[] signatureBytes = StrictBase64(signature);
            try
            {
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    // Keeps the imported public key from being persisted in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKey);
                    // Demands a public-only 3072-bit key and a signature of exactly 384 bytes,
                    // then PKCS#1 v1.5 verification with SHA-256 over the decoded payload bytes.
                    if (!rsa.PublicOnly || rsa.KeySize != 3072 ||
                        signatureBytes.Length != rsa.KeySize / 8 ||
                        !rsa.VerifyData(payloadBytes,
                            CryptoConfig.MapNameToOID("SHA256"), signatureBytes))
                    {
                        throw new InvalidDataException("A assinatura da atualização não é válida.");
                    }
                }
            }
            catch (CryptographicException)
            {
                throw new InvalidDataException("A assinatura da atualização não é válida.");
            }
            catch (ArgumentException)
            {
                // FromXmlString reports malformed key XML as an ArgumentException-derived error,
                // so a bad key is told apart from a bad signature.
                throw new InvalidDataException("A chave de atualização não é válida.");
            }
            var manifest = JsonObject(payloadBytes);
            // Fields are read only from the payload that was just verified, never from the outer
            // envelope.
            RequireKeys(manifest, "schema", "product", "platform", "arch", "version",
                "filename", "size", "sha256", "releasedAt");
            // The is int test rejects a schema sent as a string, a decimal or null before the
            // cast.
            if (!(manifest["schema"] is int) || (int)manifest["schema"] != 1 ||
                Text(manifest, "product") != "elveLia" ||
                Text(manifest, "platform") != "win32" || Text(manifest, "arch") != "x64")
            {
                throw new InvalidDataException("Os dados da atualização não correspondem ao elveLia para Windows x64.");
            }
            string version = Text(manifest, "version");
            // Called only for its exception; the parsed parts are discarded.
            VersionParts(version);
            string filename = Text(manifest, "filename");
            // Ties the file name to the signed version; for version 2.0.1 only
            // "elveLia-Setup-2.0.1-Windows-x64.exe" passes.
            if (filename != "elveLia-Setup-" + version + "-Windows-x64.exe")
            {
                throw new InvalidDataException("O nome do instalador não corresponde à versão assinada.");
            }
            // Numbers outside int range come back as another type and fail the is int test.
            // Together with the bounds, this keeps size between 1 and MaximumSize.
            if (!(manifest["size"] is int) ||
                (int)manifest["size"] < 1 || (int)manifest["size"] > SignedUpdate.MaximumSize)
            {
                throw new InvalidDataException("O tamanho assinado da atualização não é válido.");
            }
            string sha256 = Text(manifest, "sha256");
            if (!Regex.IsMatch(sha256, @"\A[a-fA-F0-9]{64}\z"))
            {
                throw new InvalidDataException("O hash assinado da atualização não é válido.");
            }
            string releasedAt = Text(manifest, "releasedAt");
            DateTimeOffset ignored;
            // The regex fixes the ISO 8601 shape with an explicit offset, and TryParse then
            // rejects impossible values such as month 13 that the shape alone allows.
            if (!Regex.IsMatch(releasedAt,
                    @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,7})?(Z|[+-][0-9]{2}:[0-9]{2})\z") ||
                !DateTimeOffset.TryParse(releasedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out ignored))
            {
                throw new InvalidDataException("A data da atualização não é válida.");
            }
            // Re-decoding envelopeBytes cannot fail here, since JsonObject already decoded them
            // with the same strict encoding.
            return new SignedUpdate(version, filename, (int)manifest["size"],
                sha256.ToLowerInvariant(), releasedAt,
                new UTF8Encoding(false, true).GetString(envelopeBytes));
        }

        /// <summary>
        /// On success the caller owns the returned stream. It stays open with FileShare.Read, so
        /// other opens for writing are refused until the caller disposes it.
        /// </summary>
        internal static async Task<FileStream> OpenVerifiedFileAsync(string file, SignedUpdate release,
            CancellationToken token)
        {
            var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read,
                32 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            try
            {
                // A length mismatch is caught before any hashing work.
                if (stream.Length != release.Size)
                {
                    throw new InvalidDataException("O tamanho da atualização não confere. Baixe novamente.");
                }
                using (var hash = SHA256.Create())
                {
                    byte[] buffer = new byte[32 * 1024];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0)
                    {
                        token.ThrowIfCancellationRequested();
                        hash.TransformBlock(buffer, 0, read, null, 0);
                    }
                    // Completes the hash after streaming every block; hash.Hash is only valid
                    // after this call.
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    token.ThrowIfCancellationRequested();
                    byte[] expected = new byte[32];
                    for (int i = 0; i < expected.Length; i++)
                    {
                        // Turns the 64-character hex string into 32 bytes, two characters per
                        // byte; "a0" becomes 160.
                        expected[i] = byte.Parse(release.Sha256.Substring(i * 2, 2),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }
                    // Accumulates XOR differences over all 32 bytes with no early exit, so the
                    // loop runs the same length whatever byte first differs.
                    int difference = 0;
                    for (int i = 0; i < expected.Length; i++)
                    {
                        difference |= expected[i] ^ hash.Hash[i];
                    }
                    if (difference != 0)
                    {
                        throw new InvalidDataException("A integridade da atualização não confere. Baixe novamente.");
                    }
                }
                // Rewinds so the caller reads the installer from its first byte rather than from
                // the end left by hashing.
                stream.Position = 0;
                return stream;
            }
            catch
            {
                // Any failure, cancellation included, closes the file before the exception
                // propagates, so no handle leaks.
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Decodes strict UTF-8, which throws on invalid bytes, and accepts only a JSON object.
        /// Arrays, strings and numbers cast to null and are rejected. Every parser failure except
        /// out-of-memory becomes the same InvalidDataException.
        /// </summary>
        static Dictionary<string, object> JsonObject(byte[] bytes)
        {
            try
            {
                string text = new UTF8Encoding(false, true).GetString(bytes);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 32 * 1024;
                serializer.RecursionLimit = 8;
                Dictionary<string, object> value = serializer.DeserializeObject(text) as Dictionary<string, object>;
                if (value == null)
                {
                    throw new InvalidDataException("Manifesto de atualização inválido.");
                }
                return value;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Out-of-memory propagates unchanged instead of being reported as a malformed
                // manifest.
                if (exception is OutOfMemoryException)
                {
                    throw;
                }
                throw new InvalidDataException("Manifesto de atualização inválido.");
            }
        }

        /// <summary>
        /// Requires the key count to match and every listed key to be present, so a dictionary with
        /// any extra or missing key fails.
        /// </summary>
        static void RequireKeys(Dictionary<string, object> value, params string[] keys)
        {
            if (value.Count != keys.Length)
            {
                throw new InvalidDataException("Manifesto de atualização inválido.");
            }
            foreach (string key in keys)
            {
                if (!value.ContainsKey(key))
                {
                    throw new InvalidDataException("Manifesto de atualização inválido.");
                }
            }
        }

        /// <summary>
        /// Assumes RequireKeys already ran for this key. A JSON null, number or nested object under
        /// the key is rejected because only a string survives the cast.
        /// </summary>
        static string Text(Dictionary<string, object> value, string key)
        {
            string text = value[key] as string;
            if (text == null)
            {
                throw new InvalidDataException("Manifesto de atualização inválido.");
            }
            return text;
        }

        /// <summary>
        /// Rejects input whose re-encoding differs, such as embedded whitespace or non-zero padding
        /// bits, which Convert.FromBase64String would otherwise accept.
        /// </summary>
        static byte[] StrictBase64(string text)
        {
            try
            {
                byte[] value = Convert.FromBase64String(text);
                if (Convert.ToBase64String(value) != text)
                {
                    throw new FormatException();
                }
                return value;
            }
            catch (FormatException)
            {
                throw new InvalidDataException("Manifesto de atualização inválido.");
            }
        }
    }

    /// <summary>
    /// Owns both the body stream and a cleanup action supplied by the transport.
    /// </summary>
    sealed class UpdateResponse : IDisposable
    {
        internal readonly Stream Body;
        internal readonly int StatusCode;
        internal readonly long? ContentLength;
        internal readonly Uri ResponseUri;
        /// <summary>
        /// Swapped to null on first Dispose so that the action runs at most once.
        /// </summary>
        Action cleanup;

        internal UpdateResponse(Stream body, int status, long? length, Uri uri, Action onDispose)
        {
            Body = body;
            StatusCode = status;
            ContentLength = length;
            ResponseUri = uri;
            cleanup = onDispose;
        }

        public void Dispose()
        {
            // Interlocked.Exchange keeps repeated or concurrent Dispose calls from running cleanup
            // twice.
            Action release = Interlocked.Exchange(ref cleanup, null);
            try
            {
                Body.Dispose();
            }
            catch
            {
            }
            // Body and cleanup are each tried separately and their exceptions swallowed, so a
            // failure closing the body still lets cleanup run.
            if (release != null)
            {
                try
                {
                    release();
                }
                catch
                {
                }
            }
        }
    }

    interface IUpdateTransport
    {
        Task<UpdateResponse> OpenAsync(Uri uri, CancellationToken token);
    }

    sealed class HttpUpdateTransport : IUpdateTransport
    {
        public async Task<UpdateResponse> OpenAsync(Uri uri, CancellationToken token)
        {
            // Accepts only the default HTTPS port on one host, with no credentials, query or
            // fragment, under one path prefix; anything else throws before any network work.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "vendor.example" ||
                uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
                !uri.AbsolutePath.StartsWith("/downloads/elvelia/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Canal de atualização inválido.");
            }
            // Changes the process-wide ServicePointManager setting, so it affects every later
            // request in the process, not just update checks.
            if (ServicePointManager.SecurityProtocol != 0)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed, so the caller sees a 3xx status instead of landing on
            // another host.
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "elveLia-Updater";
            request.AutomaticDecompression = DecompressionMethods.None;
            // This hook aborts the request if the caller cancels. It stays registered until the
            // UpdateResponse is disposed, so cancelling mid-download also aborts the body read.
            var registration = token.Register(request.Abort);
            try
            {
                HttpWebResponse response;
                // Timeout does not apply to GetResponseAsync, so this source aborts the request if
                // headers take longer than 20,000 ms. It is disposed right after headers arrive,
                // so it cannot cut the body.
                using (var headers = new CancellationTokenSource(request.Timeout))
                using (headers.Token.Register(request.Abort))
                {
                    response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                }
                Stream body = response.GetResponseStream();
                int status = (int)response.StatusCode;
                // A ContentLength of -1 means the server sent none, and is exposed as null.
                long? length = response.ContentLength < 0 ? (long?)null : response.ContentLength;
                // The cleanup releases the cancellation hook and then the response, once the
                // caller is done with the body.
                return new UpdateResponse(body, status, length, response.ResponseUri, delegate
                {
                    registration.Dispose();
                    response.Dispose();
                });
            }
            catch (WebException exception)
            {
                // Error statuses arrive as WebException carrying a response, which is disposed
                // here because nothing else owns it.
                registration.Dispose();
                if (exception.Response != null)
                {
                    exception.Response.Dispose();
                }
                // An abort caused by the caller's token surfaces as cancellation. An abort from
                // the header timer leaves the token uncancelled, so it becomes the generic
                // connection error.
                if (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                throw new InvalidOperationException("Não foi possível consultar o servidor de atualização. Tente novamente.");
            }
            catch
            {
                registration.Dispose();
                throw;
            }
        }
    }
}
