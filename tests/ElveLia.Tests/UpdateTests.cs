/*
 * Tests the update channel without a network. A fake transport answers the feed with a signed
 * release envelope and the download address with fixed installer bytes, and an RSA key made for
 * the run signs the manifest. UpdateClient is driven through CheckAsync, then DownloadAsync, then
 * VerifyForInstallAsync, including refusals for tampered, redirected, mismatched or corrupt
 * updates. UpdateInstaller's helper is checked for which job folders, install folders and tickets
 * it rejects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ElveLia.Tests
{
    public class UpdateTests : Scratch
    {
        /// <summary>
        /// A 3072-bit key generated for this run and not persisted in the key store. Only its
        /// public half reaches the client.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072, new CspParameters(24)) { PersistKeyInCsp = false };
        static readonly string PublicKey = Key.ToXmlString(false);
        static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ instalador de teste do elveLia");
        const string SetupName = "elveLia-Setup-0.2.0-Windows-x64.exe";
        const string Integrity = "A integridade da atualização não confere. Baixe novamente.";

        sealed class Transport : IUpdateTransport
        {
            public Func<Uri, UpdateResponse> Serve;
            /// <summary>
            /// Answers synchronously from Serve, so every request completes at once.
            /// </summary>
            public Task<UpdateResponse> OpenAsync(Uri uri, CancellationToken token) { return Task.FromResult(Serve(uri)); }
        }

        static string Hex(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Signs the UTF-8 manifest with SHA-256. With tamper, the version text is changed after
        /// signing, so the payload no longer matches its signature.
        /// </summary>
        static string Envelope(int size, string sha256, bool tamper = false)
        {
            var manifest = "{\"schema\":1,\"product\":\"elveLia\",\"platform\":\"win32\",\"arch\":\"x64\",\"version\":\"0.2.0\",\"filename\":\""
                + SetupName + "\",\"size\":" + size + ",\"sha256\":\"" + sha256 + "\",\"releasedAt\":\"2026-01-01T00:00:00Z\"}";
            var signature = Key.SignData(Encoding.UTF8.GetBytes(manifest), CryptoConfig.MapNameToOID("SHA256"));
            if (tamper) manifest = manifest.Replace("0.2.0", "0.9.0");
            return "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}";
        }

        // Serve o envelope no feed e o instalador no endereço de download.
        static Func<Uri, UpdateResponse> Server(string envelope, int status = 200, bool length = true, string mirror = null)
        {
            return uri =>
            {
                var feed = uri.AbsoluteUri == UpdateClient.FeedUrl;
                // Any request other than the feed or the one expected download URI fails the test
                // inside the transport.
                Assert.True(feed || uri.AbsoluteUri == "https://vendor.example/downloads/elvelia/" + SetupName);
                var body = feed ? Encoding.UTF8.GetBytes(envelope) : Setup;
                // The final URI is the mirror only for a download when one is set, so the response
                // appears to come from another address. The length is omitted when length is
                // false.
                return new UpdateResponse(new MemoryStream(body), status, length ? body.Length : (long?)null, !feed && mirror != null ? new Uri(mirror) : uri, null);
            };
        }

        UpdateClient Client(string version, Func<Uri, UpdateResponse> server, Func<string> installed)
        {
            return new UpdateClient(version, PublicKey, new Transport { Serve = server }, installed, Path.Combine(Root, "cache"), 20000, 20000, 20000);
        }

        static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task ChecksDownloadsAndVerifiesASignedUpdate()
        {
            var install = Dir("app");
            using (var client = Client("0.1.0", Server(Envelope(Setup.Length, Hex(Setup))), () => install))
            {
                var state = await client.CheckAsync(None);
                Assert.Equal(new[] { "available", "0.2.0", "elveLia 0.2.0 disponível." }, new[] { state.Status, state.AvailableVersion, state.Message });
                state = await client.DownloadAsync(None);
                Assert.Equal("downloaded", state.Status);
                Assert.True(state.CanInstall);
                // Exactly one file exists anywhere under the cache, named as the manifest says, so
                // no temporary file remains after the download.
                var file = Assert.Single(Directory.GetFiles(Path.Combine(Root, "cache"), "*", SearchOption.AllDirectories));
                Assert.Equal(SetupName, Path.GetFileName(file));
                // The verified result is disposable and names the cached installer and the folder
                // returned by the installed callback.
                using (var verified = await client.VerifyForInstallAsync(None))
                    Assert.Equal(new[] { file, install }, new[] { verified.InstallerPath, verified.InstallDirectory });
            }
        }

        [Fact]
        public async Task SameVersionIsUpToDateAndPortableCopyDoesNotDownload()
        {
            var server = Server(Envelope(Setup.Length, Hex(Setup)));
            using (var client = Client("0.2.0", server, () => Root)) Assert.Equal("up-to-date", (await client.CheckAsync(None)).Status);
            // With installed returning null, an update is still found, but the download is refused
            // and the cache folder is never created.
            using (var client = Client("0.1.0", server, () => null))
            {
                Assert.Equal("available", (await client.CheckAsync(None)).Status);
                Assert.Equal("unsupported", (await client.DownloadAsync(None)).Status);
            }
            Assert.False(Directory.Exists(Path.Combine(Root, "cache")));
        }

        [Theory]
        [InlineData("tamper", false, "A assinatura da atualização não é válida.")]
        [InlineData("redirect", false, "Redirecionamentos não são permitidos no canal de atualização.")]
        [InlineData("mirror", true, "A resposta não corresponde ao canal oficial de atualização.")]
        [InlineData("size", true, "O tamanho informado pelo servidor não corresponde à atualização.")]
        [InlineData("short", true, "O tamanho da atualização não confere. Baixe novamente.")]
        [InlineData("hash", true, Integrity)]
        public async Task RefusesUpdatesThatAreNotTheSignedOne(string fault, bool atDownload, string message)
        {
            // size and short declare one byte more than is served, hash declares the digest of a
            // single zero byte, and tamper edits the signed manifest.
            var envelope = Envelope(Setup.Length + (fault == "size" || fault == "short" ? 1 : 0), Hex(fault == "hash" ? new byte[1] : Setup), fault == "tamper");
            // redirect answers 302. short omits the length, so the mismatch only shows after
            // reading. mirror reports a different final URI for the download.
            var server = Server(envelope, fault == "redirect" ? 302 : 200, fault != "short", fault == "mirror" ? "https://mirror.example/" + SetupName : null);
            using (var client = Client("0.1.0", server, () => Root))
            {
                var state = await client.CheckAsync(None);
                if (atDownload)
                {
                    Assert.Equal("available", state.Status);
                    state = await client.DownloadAsync(None);
                }
                Assert.Equal(new[] { "error", message }, new[] { state.Status, state.Message });
                Assert.False(state.CanInstall);
            }
            // No .exe-prefixed file, whether the installer or a partial download, may remain under
            // Root after a refusal.
            Assert.Empty(Directory.GetFiles(Root, "*.exe*", SearchOption.AllDirectories));
        }

        [Fact]
        public void HelperAcceptsOnlyItsOwnJobFolderAndPlainInstallFolders()
        {
            var cache = Dir("updates");
            var job = Path.Combine(cache, "install-" + Guid.NewGuid().ToString("N"));
            // Rejected cases are: a job folder named install-1234, a path that climbs through
            // ../.. to a same-named folder outside the cache, and the right folder with a helper
            // file not named elveLia.Update.exe.
            foreach (var bad in new[] { new[] { cache + "/install-1234", cache + "/install-1234/elveLia.Update.exe" },
                new[] { job + "/../../" + Path.GetFileName(job), Path.Combine(Root, Path.GetFileName(job), "elveLia.Update.exe") },
                new[] { job, Path.Combine(job, "elveLia.exe") } })
                Assert.Equal("Pasta do atualizador inválida.", Assert.Throws<InvalidDataException>(() => UpdateInstaller.ValidateJobDirectory(bad[0], cache, bad[1])).Message);
            // An absolute folder is appended after /D=, while a relative name or a folder
            // containing a quote is refused.
            Assert.Equal("/S /D=" + cache, UpdateInstaller.InstallerArguments(cache));
            foreach (var bad in new[] { "elveLia", cache + "\"" })
                Assert.Equal("Pasta de instalação inválida.", Assert.Throws<InvalidDataException>(() => UpdateInstaller.InstallerArguments(bad)).Message);
        }

        [Theory]
        [InlineData("outside", null)]
        [InlineData("ticket", "Dados da atualização inválidos.")]
        [InlineData("installer", Integrity)]
        [InlineData("busy", "Outra atualização já está em andamento.")]
        [InlineData("parent", "O aplicativo que iniciou a atualização mudou.")]
        public void HelperRefusesJobsItCannotTrust(string fault, string message)
        {
            var cache = Dir("updates");
            var install = Dir("app");
            // A copy of the test assembly named elveLia.exe gives the install folder a real
            // executable.
            File.Copy(typeof(UpdateClient).Assembly.Location, Path.Combine(install, "elveLia.exe"));
            // outside puts the job folder directly under Root instead of inside the updates cache.
            var job = Dir((fault == "outside" ? "" : "updates/") + "install-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(Path.Combine(job, SetupName), fault == "installer" ? new byte[Setup.Length] : Setup);
            File.WriteAllText(Path.Combine(job, "release.json"), Envelope(Setup.Length, Hex(Setup)));
            using (var self = Process.GetCurrentProcess())
                File.WriteAllText(Path.Combine(job, "job.json"), new JavaScriptSerializer().Serialize(new UpdateInstaller.InstallTicket {
                    ParentId = self.Id, ParentStartTicks = self.StartTime.ToUniversalTime().Ticks, InstallDirectory = install,
                    FileName = (fault == "ticket" ? @"..\" : "") + SetupName }));
            var marker = @"Local\ElveLia-Test-" + Guid.NewGuid().ToString("N");
            bool reported = false, created;
            // Only busy holds the named mutex before the helper runs. For the other faults, using
            // on null is allowed and does nothing.
            using (fault == "busy" ? new Mutex(true, marker, out created) : null)
                Assert.Equal(1, UpdateInstaller.RunPrepared(job, cache, Path.Combine(job, "elveLia.Update.exe"), marker, marker + "-guardian",
                    (envelope, installer, directory) => UpdateClient.VerifyPreparedUpdate(envelope, installer, directory, PublicKey, () => install),
                    () => false, text => reported = true, 1000));
            var error = Path.Combine(job, "error.txt");
            // A refusal is written to error.txt in the job folder, and outside expects no
            // error.txt at all.
            Assert.Equal(message, File.Exists(error) ? File.ReadAllText(error) : null);
            // The report callback never fires and no ready marker appears, whatever the fault.
            Assert.False(reported);
            Assert.False(File.Exists(Path.Combine(job, "ready")));
        }
    }
}
