/*
 * Checks a signed update feed, downloads the installer it names into a cache folder, and
 * re-verifies that file before it is handed to an installer. CheckAsync fetches and verifies the
 * manifest and keeps the accepted one in approved. DownloadAsync needs that approval and a
 * registered installation; it streams the file under size limits, reports progress and records
 * downloadedFile. VerifyForInstallAsync then reopens the verified file for installing. Every
 * status change goes through Publish, and Dispose cancels a lifetime token that is linked into
 * every timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ElveLia {
public sealed class UpdateClient : IDisposable {
    public const string FeedUrl = "https://vendor.example/downloads/elvelia/latest.json";
    public const string DownloadPageUrl = "https://vendor.example/elvelia";
    /// <summary>
    /// Download URLs are this root followed by the file name from the signed manifest.
    /// </summary>
    private const string DownloadRoot = "https://vendor.example/downloads/elvelia/";
    /// <summary>
    /// 32 KiB. It caps the manifest body and also sets the download buffer and the FileStream
    /// buffer size.
    /// </summary>
    private const int ManifestLimit = 32 * 1024;
    private readonly IUpdateTransport transport;
    /// <summary>
    /// Returns the registered install directory when the running copy is that installation,
    /// otherwise null or empty. It is called again at each use, so registry changes are seen.
    /// </summary>
    private readonly Func<string> installationDirectory;
    private readonly string publicKey;
    private readonly string cacheDirectory;
    /// <summary>
    /// Guards only state. approved and downloadedFile are changed only while operationGate is held.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Single slot, taken with WaitAsync(0), so an overlapping operation never queues behind a
    /// running one.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new SemaphoreSlim(1, 1);
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private readonly int checkTimeoutMs;
    private readonly int downloadTimeoutMs;
    private readonly int readTimeoutMs;
    /// <summary>
    /// Set by a check that finds a newer signed version, and cleared at the start of each new
    /// check.
    /// </summary>
    private SignedUpdate approved;
    /// <summary>
    /// Final path of the downloaded file, set only after its contents pass OpenVerifiedFileAsync
    /// and it has been renamed from the .part name.
    /// </summary>
    private string downloadedFile;
    private UpdateState state;
    private bool disposed;
    public string CurrentVersion { get; private set; }
    /// <summary>
    /// Any exception from the directory delegate counts as not installed.
    /// </summary>
    public bool IsInstalled {
        get {
            try { return !string.IsNullOrEmpty(installationDirectory()); } catch { return false; }
        }
    }
    public UpdateState State {
        get { lock (sync) return state; }
    }
    public event Action<UpdateState> StateChanged;

    public UpdateClient()
        : this(Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
               "<RSAKeyValue><Modulus>ofYrmi323PWe20gmARcallV3t8lvJSsjBzzKT1TYMgnWQHvZ4xr++uDaMvkNc2GBlXIe1s5QWqPTVyc8F6jfkftigyVTtryZ78meSrg+EZLpDGAfCcCeIDspms9PZ9F3DhtBkDee6YtfhvciOIEY5pTBKlWpGKFqZJkuGJla9i+t3DtC/RaZpyJBnyq3DOs+G7ihjNXSC9PjVSZSzFL9ADpMufxIY223Om+6TMSeQgl/Gh2n1VyfACOtmCHyoWra4WzzI/D/I1JwSd2OgV1KKhnAn3mgnmm4hohY+VoJ1W4cBgPPEUQ9c/GOpV/BKIt7/HYRQC+9Cy9jTvF0AwsoEJjNoS1efXMFJnlZDObn16DJdur1034oeFTN2bEnwLPCusMugkx3da5CbyGwN2lrCDniJfD2OVQKXRyrUlaZ+tDtHKgNORbb6zOx445xJ99/fUGL/hN+ZUsMPJ50ye9TaDEHEX7RHhLVoi7WsXF8mgsODPQQhNG+AUmVXX0vNd4h</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
               new HttpUpdateTransport(), ResolveInstalledDirectory,
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElveLia", "updates"), 20000, 5 * 60 * 1000, 20000) { }

    internal UpdateClient(string currentVersion, string key, IUpdateTransport source,
        Func<string> installedDirectory, string cache, int checkTimeout, int downloadTimeout, int readTimeout) {
        // currentVersion goes to UpdateValidation.VersionParts before anything else, and the
        // result is discarded.
        UpdateValidation.VersionParts(currentVersion);
        if (source == null || installedDirectory == null) throw new ArgumentNullException("source");
        if (checkTimeout <= 0 || downloadTimeout <= 0 || readTimeout <= 0) throw new ArgumentOutOfRangeException("checkTimeout");
        CurrentVersion = currentVersion; publicKey = key; transport = source;
        // The cache path is made absolute once, so later changes to the working directory do not
        // move it.
        installationDirectory = installedDirectory; cacheDirectory = Path.GetFullPath(cache);
        checkTimeoutMs = checkTimeout; downloadTimeoutMs = downloadTimeout; readTimeoutMs = readTimeout;
        state = new UpdateState("idle", currentVersion, null,
            "Consulte novas versões do elveLia.", 0, 0, false);
    }

    public async Task<UpdateState> CheckAsync(CancellationToken cancellationToken) {
        EnsureNotDisposed();
        // When another operation holds the gate, the current state comes back at once without a
        // new request.
        if (!await operationGate.WaitAsync(0).ConfigureAwait(false)) return State;
        try {
            // Once a file is downloaded, a check does nothing, so the approval and the verified
            // file stay paired.
            if (State.Status == "downloaded") return State;
            // Cleared before the request, so a failed or older result leaves nothing for
            // DownloadAsync to act on.
            approved = null; downloadedFile = null;
            Publish("checking", null, "Consultando a versão mais recente…", 0, 0, false);
            using (var timeout = LinkedTimeout(cancellationToken, checkTimeoutMs)) {
                var requested = new Uri(FeedUrl);
                using (UpdateResponse response = await transport.OpenAsync(requested, timeout.Token).ConfigureAwait(false)) {
                    ValidateResponse(response, requested, ManifestLimit, null);
                    byte[] envelope = await ReadManifestAsync(response, timeout.Token).ConfigureAwait(false);
                    SignedUpdate verified = UpdateValidation.VerifyEnvelope(envelope, publicKey);
                    // Checked after verification because VerifyEnvelope takes no token.
                    timeout.Token.ThrowIfCancellationRequested();
                    if (!UpdateValidation.IsNewer(verified.Version, CurrentVersion))
                        return Publish("up-to-date", CurrentVersion, "Você está usando a versão mais recente disponível.", 0, 0, false);
                    approved = verified;
                    // A portable copy still gets "available", with a message pointing to the site.
                    // The total is the signed size.
                    return Publish("available", verified.Version,
                        IsInstalled ? "elveLia " + verified.Version + " disponível."
                                    : "elveLia " + verified.Version + " disponível. Na versão portátil, baixe o instalador pelo site.",
                        0, verified.Size, false);
                }
            }
        } catch (OperationCanceledException) {
            return CancelOrTimeout(cancellationToken);
        } catch (Exception error) {
            return Error(error);
        } finally {
            operationGate.Release();
        }
    }

    public async Task<UpdateState> DownloadAsync(CancellationToken cancellationToken) {
        EnsureNotDisposed();
        if (!await operationGate.WaitAsync(0).ConfigureAwait(false)) return State;
        string partial = null;
        try {
            // Without a registered installation nothing is downloaded. The approved version, if
            // any, is still reported.
            if (!IsInstalled) return Publish("unsupported", approved == null ? null : approved.Version,
                "Na versão portátil, use o instalador disponível no site. Nenhuma outra instalação será substituída.", 0, 0, false);
            if (approved == null) throw new InvalidOperationException("Verifique se há uma atualização antes de baixar.");
            // A second call after a successful download returns the existing state and does not
            // fetch again.
            if (State.Status == "downloaded" && downloadedFile != null) return State;
            // Snapshot of the approval used for the rest of this download.
            var update = approved;
            Publish("downloading", update.Version, "Baixando a atualização…", 0, update.Size, false);
            using (var timeout = LinkedTimeout(cancellationToken, downloadTimeoutMs)) {
                var requested = new Uri(DownloadRoot + update.FileName);
                using (UpdateResponse response = await transport.OpenAsync(requested, timeout.Token).ConfigureAwait(false)) {
                    // The announced length, if present, must equal the signed size exactly.
                    ValidateResponse(response, requested, SignedUpdate.MaximumSize, update.Size);
                    // A new folder named by 32 hex digits per attempt, so FileMode.CreateNew below
                    // does not collide with earlier files.
                    string updateDirectory = Path.Combine(cacheDirectory, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(updateDirectory);
                    string finalFile = Path.Combine(updateDirectory, update.FileName);
                    // The file only takes its final name after verification. The finally block
                    // deletes the .part file on any failure.
                    partial = finalFile + ".part";
                    var buffer = new byte[ManifestLimit];
                    long received = 0; var progressClock = Stopwatch.StartNew();
                    using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        ManifestLimit, FileOptions.Asynchronous | FileOptions.SequentialScan)) {
                        while (true) {
                            int read = await ReadWithTimeoutAsync(response, buffer, timeout.Token).ConfigureAwait(false);
                            if (read == 0) break;
                            received += read;
                            // The count is checked before writing. With a signed size of 1000, a
                            // chunk that brings received to 1001 throws, and that chunk is never
                            // written.
                            if (received > update.Size) throw new InvalidDataException("O download excede o tamanho assinado da atualização.");
                            await output.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
                            // Progress is reported at most about once every 150 ms, no matter how
                            // small the chunks are.
                            if (progressClock.ElapsedMilliseconds >= 150) {
                                Publish("downloading", update.Version, "Baixando a atualização…", received, update.Size, false);
                                progressClock.Restart();
                            }
                        }
                        timeout.Token.ThrowIfCancellationRequested();
                        // The stream has ended, so a short body such as 900 of 1000 bytes is
                        // rejected here.
                        if (received != update.Size) throw new InvalidDataException("O tamanho da atualização não confere. Baixe novamente.");
                        // Flush(true) pushes the data to disk before the file is reopened for
                        // verification.
                        output.Flush(true);
                    }
                    // The verified stream is disposed at once. The call is here so that any
                    // exception from verification stops the code before the rename.
                    using (var verified = await UpdateValidation.OpenVerifiedFileAsync(partial, update, timeout.Token).ConfigureAwait(false)) { }
                    timeout.Token.ThrowIfCancellationRequested();
                    File.Move(partial, finalFile);
                    // Cleared so the finally block does not try to delete the renamed file.
                    partial = null;
                    downloadedFile = finalFile;
                    return Publish("downloaded", update.Version, "Atualização verificada e pronta para instalar.",
                        update.Size, update.Size, IsInstalled);
                }
            }
        } catch (OperationCanceledException) {
            return CancelOrTimeout(cancellationToken);
        } catch (Exception error) {
            return Error(error);
        } finally {
            if (partial != null) { try { File.Delete(partial); } catch { } }
            operationGate.Release();
        }
    }

    /// <summary>
    /// Unlike the other operations, this one throws when busy and rethrows failures after
    /// publishing them as errors. On success the caller owns the returned installer stream.
    /// </summary>
    public async Task<VerifiedUpdate> VerifyForInstallAsync(CancellationToken cancellationToken) {
        EnsureNotDisposed();
        if (!await operationGate.WaitAsync(0).ConfigureAwait(false))
            throw new InvalidOperationException("A atualização ainda está em andamento.");
        try {
            string directory = installationDirectory();
            if (string.IsNullOrEmpty(directory))
                throw new InvalidOperationException("A atualização automática está disponível apenas na instalação registrada deste aplicativo.");
            // The newer-version test is repeated, so an approval that is no longer newer than
            // CurrentVersion is refused.
            if (approved == null || downloadedFile == null || State.Status != "downloaded"
                || !UpdateValidation.IsNewer(approved.Version, CurrentVersion))
                throw new InvalidOperationException("A atualização ainda não está pronta para instalar.");
            using (var timeout = LinkedTimeout(cancellationToken, checkTimeoutMs)) {
                // If anything below throws, the catch disposes this stream. On success it passes
                // into VerifiedUpdate.
                FileStream installer = await UpdateValidation.OpenVerifiedFileAsync(downloadedFile, approved, timeout.Token).ConfigureAwait(false);
                try {
                    timeout.Token.ThrowIfCancellationRequested();
                    // The directory is read again after verification, so a registration change
                    // during it aborts the install.
                    if (!string.Equals(directory, installationDirectory(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("A instalação registrada mudou. Abra o elveLia novamente antes de atualizar.");
                    return new VerifiedUpdate(installer, approved, directory);
                } catch { installer.Dispose(); throw; }
            }
        } catch (Exception error) {
            Error(error);
            throw;
        } finally { operationGate.Release(); }
    }

    /// <summary>
    /// Static entry for verifying an update that was prepared earlier. It uses the embedded key and
    /// reads the directory from the registry.
    /// </summary>
    internal static VerifiedUpdate VerifyPreparedUpdate(string envelopeJson, string installerPath, string expectedInstallDirectory) {
        return VerifyPreparedUpdate(envelopeJson, installerPath, expectedInstallDirectory,
            "<RSAKeyValue><Modulus>ofYrmi323PWe20gmARcallV3t8lvJSsjBzzKT1TYMgnWQHvZ4xr++uDaMvkNc2GBlXIe1s5QWqPTVyc8F6jfkftigyVTtryZ78meSrg+EZLpDGAfCcCeIDspms9PZ9F3DhtBkDee6YtfhvciOIEY5pTBKlWpGKFqZJkuGJla9i+t3DtC/RaZpyJBnyq3DOs+G7ihjNXSC9PjVSZSzFL9ADpMufxIY223Om+6TMSeQgl/Gh2n1VyfACOtmCHyoWra4WzzI/D/I1JwSd2OgV1KKhnAn3mgnmm4hohY+VoJ1W4cBgPPEUQ9c/GOpV/BKIt7/HYRQC+9Cy9jTvF0AwsoEJjNoS1efXMFJnlZDObn16DJdur1034oeFTN2bEnwLPCusMugkx3da5CbyGwN2lrCDniJfD2OVQKXRyrUlaZ+tDtHKgNORbb6zOx445xJ99/fUGL/hN+ZUsMPJ50ye9TaDEHEX7RHhLVoi7WsXF8mgsODPQQhNG+AUmVXX0vNd4h</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            ResolveRegisteredInstallDirectory);
    }

    internal static VerifiedUpdate VerifyPreparedUpdate(string envelopeJson, string installerPath,
        string expectedInstallDirectory, string trustedKey, Func<string> registeredDirectory) {
        if (registeredDirectory == null) throw new ArgumentNullException("registeredDirectory");
        string registeredDirectoryPath = registeredDirectory();
        // The expected directory is made absolute and loses trailing separators, so "C:\App\"
        // matches a registered "C:\App". The comparison ignores case.
        if (string.IsNullOrEmpty(registeredDirectoryPath) || string.IsNullOrWhiteSpace(expectedInstallDirectory)
            || !string.Equals(registeredDirectoryPath, Path.GetFullPath(expectedInstallDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("O destino da atualização não corresponde à instalação registrada.");
        SignedUpdate update = UpdateValidation.VerifyEnvelope(
            new UTF8Encoding(false, true).GetBytes(envelopeJson), trustedKey);
        string installedExecutable = Path.Combine(registeredDirectoryPath, "elveLia.exe");
        // The installed version comes from the executable's assembly metadata, cut to three
        // components like CurrentVersion.
        string runningVersion = AssemblyName.GetAssemblyName(installedExecutable).Version.ToString(3);
        if (!UpdateValidation.IsNewer(update.Version, runningVersion))
            throw new InvalidOperationException("A versão instalada já é igual ou mais recente que esta atualização.");
        // The installer's file name must match the signed name exactly, and the comparison is
        // case-sensitive.
        if (!string.Equals(Path.GetFileName(installerPath), update.FileName, StringComparison.Ordinal))
            throw new InvalidDataException("O instalador preparado não corresponde ao arquivo assinado.");
        // Blocks synchronously on the async verification, with no cancellation.
        FileStream installer = UpdateValidation.OpenVerifiedFileAsync(
            installerPath, update, CancellationToken.None).GetAwaiter().GetResult();
        try {
            // The registration and the installed version are both read again after the slow
            // verification, to catch a change or another install in between.
            if (!string.Equals(registeredDirectoryPath, registeredDirectory(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A instalação registrada mudou durante a verificação.");
            if (!UpdateValidation.IsNewer(update.Version, AssemblyName.GetAssemblyName(installedExecutable)
                .Version.ToString(3)))
                throw new InvalidOperationException("Outra instalação já aplicou uma versão igual ou mais recente.");
            return new VerifiedUpdate(installer, update, registeredDirectoryPath);
        } catch { installer.Dispose(); throw; }
    }

    /// <summary>
    /// Reads in 4 KiB chunks and checks the limit before each write. With 30000 bytes buffered, a
    /// further 4096 gives 34096, which is over 32768, so it throws.
    /// </summary>
    private async Task<byte[]> ReadManifestAsync(UpdateResponse response, CancellationToken token) {
        var buffer = new byte[4096]; using (var output = new MemoryStream()) { while (true) {
            int read = await ReadWithTimeoutAsync(response, buffer, token).ConfigureAwait(false);
            if (read == 0) break; if (output.Length + read > ManifestLimit) throw new InvalidDataException("Manifesto de atualização excede o limite.");
            output.Write(buffer, 0, read); } return output.ToArray(); }
    }
    /// <summary>
    /// Races one read against a delay of readTimeoutMs. This is a per-read stall limit, separate
    /// from the overall timeout in token.
    /// </summary>
    private async Task<int> ReadWithTimeoutAsync(UpdateResponse response, byte[] buffer, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            // The read uses the caller token. Only the delay uses the linked attempt token, so the
            // delay can be cancelled alone.
            Task<int> work = response.Body.ReadAsync(buffer, 0, buffer.Length, token);
            Task delay = Task.Delay(readTimeoutMs, attempt.Token);
            Task finished = await Task.WhenAny(work, delay).ConfigureAwait(false);
            // The delay finished first, either from a stall or from cancellation, which also
            // cancels the delay. The response is disposed to release the pending read.
            // Cancellation is reported as such, and a stall becomes a TimeoutException.
            if (!ReferenceEquals(finished, work)) { response.Dispose(); ObserveFault(work); token.ThrowIfCancellationRequested();
                throw new TimeoutException("O servidor demorou a enviar a atualização. Tente novamente."); }
            // Stops the delay timer once the read has won.
            attempt.Cancel(); token.ThrowIfCancellationRequested();
            return await work.ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Reads the Exception of an abandoned read that later faults, so its failure counts as
    /// observed.
    /// </summary>
    private static void ObserveFault(Task task) {
        task.ContinueWith(completed => { var ignored = completed.Exception; },
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion);
    }
    /// <summary>
    /// Checks run in order: missing body, any 3xx status, anything other than 200 or a final URI
    /// that differs from the requested one, then the announced length. A missing length passes, and
    /// the read loops enforce the limits instead.
    /// </summary>
    private static void ValidateResponse(UpdateResponse response, Uri requested, long limit, long? expected) {
        if (response == null || response.Body == null) throw new InvalidDataException("O servidor não enviou a atualização.");
        if (response.StatusCode >= 300 && response.StatusCode < 400) throw new InvalidDataException("Redirecionamentos não são permitidos no canal de atualização.");
        if (response.StatusCode != 200 || response.ResponseUri == null
            || !string.Equals(response.ResponseUri.AbsoluteUri, requested.AbsoluteUri, StringComparison.Ordinal))
            throw new InvalidDataException("A resposta não corresponde ao canal oficial de atualização.");
        if (response.ContentLength.HasValue && (response.ContentLength.Value < 0 || response.ContentLength.Value > limit
            || (expected.HasValue && response.ContentLength.Value != expected.Value)))
            throw new InvalidDataException("O tamanho informado pelo servidor não corresponde à atualização.");
    }
    /// <summary>
    /// The caller disposes the result. It cancels on the caller token, on Dispose, or after
    /// timeoutMs.
    /// </summary>
    private CancellationTokenSource LinkedTimeout(CancellationToken token, int timeoutMs) {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        linked.CancelAfter(timeoutMs); return linked;
    }
    /// <summary>
    /// A timeout fired by CancelAfter sets neither the caller token nor lifetime. So when neither
    /// is set, the cancellation was a timeout and is shown as an error.
    /// </summary>
    private UpdateState CancelOrTimeout(CancellationToken token) {
        if (token.IsCancellationRequested || lifetime.IsCancellationRequested)
            return Publish("cancelled", approved == null ? null : approved.Version, "Atualização cancelada.", 0, approved == null ? 0 : approved.Size, false);
        return Publish("error", approved == null ? null : approved.Version,
            "A consulta ou o download excedeu o tempo limite. Tente novamente.", 0, approved == null ? 0 : approved.Size, false);
    }
    /// <summary>
    /// Only these three exception types show their own message, and everything else gets a generic
    /// one. Messages are cut to 240 characters.
    /// </summary>
    private UpdateState Error(Exception error) {
        string message = error is InvalidDataException || error is InvalidOperationException || error is TimeoutException
            ? error.Message : "Não foi possível atualizar. Confira sua conexão e tente novamente.";
        if (message.Length > 240) message = message.Substring(0, 240);
        return Publish("error", approved == null ? null : approved.Version,
            message, 0, approved == null ? 0 : approved.Size, false);
    }
    private UpdateState Publish(string status, string version, string message, long received, long total, bool install) {
        var published = new UpdateState(status, CurrentVersion, version, message, received, total, install);
        // Only the assignment is locked. The handler runs outside the lock on the calling thread,
        // and its exceptions are swallowed so they cannot change the result.
        lock (sync) state = published;
        var changed = StateChanged;
        if (changed != null) { try { changed(published); } catch { } }
        return published;
    }
    /// <summary>
    /// Gives a directory only when the running assembly is the expected executable and its folder,
    /// normalized the same way, matches the registry value. Any failure gives null.
    /// </summary>
    private static string ResolveInstalledDirectory() {
        try {
            string executable = Assembly.GetExecutingAssembly().Location;
            if (!string.Equals(Path.GetFileName(executable), "elveLia.exe", StringComparison.OrdinalIgnoreCase)) return null;
            string registered = ResolveRegisteredInstallDirectory();
            string current = Path.GetFullPath(Path.GetDirectoryName(executable)).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(registered, current, StringComparison.OrdinalIgnoreCase) ? current : null;
        } catch { return null; }
    }
    private static string ResolveRegisteredInstallDirectory() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ElveLia", false)) {
                // Environment variables in the value are left unexpanded. A relative or blank
                // value then counts as no registration.
                string path = key == null ? null : key.GetValue("InstallDir", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                return string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ? null
                    : Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        } catch { return null; }
    }
    private void EnsureNotDisposed() { if (disposed) throw new ObjectDisposedException("UpdateClient"); }
    /// <summary>
    /// Cancelling lifetime ends in-flight operations, which report "cancelled". Later calls throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; lifetime.Cancel(); }
}
}
