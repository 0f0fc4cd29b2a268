/*
 * Stages a verified update in a fresh job folder and launches a copy of the running executable as
 * a helper. That helper runs the installer once the app has exited. The two processes coordinate
 * only through files in the job folder: the helper writes "ready", "error.txt" or "complete", and
 * the app writes "cancel" if it stops waiting. The helper holds a per-user named mutex while it
 * works, waits for the parent process and a guardian mutex to go away, re-verifies and silently
 * runs the installer, then checks the installed version before relaunching. A failure after the
 * app has closed leaves a receipt that ConsumeFailure reads back once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElveLia {
    internal static class UpdateInstaller {
        /// <summary>
        /// The helper creates this mutex in the per-session Local namespace and holds it until the
        /// installer finishes, so its existence signals an update in progress.
        /// </summary>
        internal static string UpdateMutexName { get { return "Local\\ElveLia-Update-" + Environment.UserName; } }
        private static string CacheRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElveLia", "updates"); } }

        /// <summary>
        /// Only opens the mutex and never acquires it, so this returns true while any process still
        /// has a handle to it.
        /// </summary>
        internal static bool IsUpdateInProgress() { return MarkerExists(UpdateMutexName); }

        internal static async Task LaunchAsync(UpdateClient client, CancellationToken token) {
            if (BoostEngine.HasPendingRestoration())
                throw new InvalidOperationException("A restauração da sessão ainda está pendente. Encerre a sessão e tente novamente antes de atualizar.");
            // The verified update stays undisposed until the helper reports ready or fails, so its
            // installer file is still available while it is copied into the job folder.
            using (VerifiedUpdate verified = await client.VerifyForInstallAsync(token))
                await Task.Run(() => PrepareAndLaunch(verified, token), token);
        }

        private static void PrepareAndLaunch(VerifiedUpdate verified, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            string source = Assembly.GetExecutingAssembly().Location;
            // The "N" format yields 32 lowercase hex digits, which is exactly what
            // ValidateJobDirectory's install-[a-f0-9]{32} pattern demands.
            string job = Path.Combine(CacheRoot, "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(job);
            EnsureRegularPath(job);
            string helper = Path.Combine(job, "elveLia.Update.exe");
            // The helper is this same assembly under another name; RunHelper later requires its
            // own location to equal job\elveLia.Update.exe. Overwrite is off because the job
            // folder is new.
            File.Copy(source, helper, false);
            string sourceConfig = source + ".config";
            if (File.Exists(sourceConfig)) File.Copy(sourceConfig, helper + ".config", false);
            File.Copy(verified.InstallerPath, Path.Combine(job, verified.FileName), false);
            File.WriteAllText(Path.Combine(job, "release.json"), verified.EnvelopeJson, new UTF8Encoding(false));
            using (Process current = Process.GetCurrentProcess()) {
                // The process ID together with the start time identifies this exact process, so
                // the helper can tell a reused ID apart from the original parent.
                InstallTicket ticket = new InstallTicket {
                    ParentId = current.Id,
                    ParentStartTicks = current.StartTime.ToUniversalTime().Ticks,
                    InstallDirectory = verified.InstallDirectory,
                    FileName = verified.FileName
                };
                File.WriteAllText(Path.Combine(job, "job.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ticket), new UTF8Encoding(false));
            }
            token.ThrowIfCancellationRequested();
            using (Process helperProcess = Process.Start(new ProcessStartInfo(helper, "--apply-update \"" + job + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = job
            })) {
                if (helperProcess == null) throw new InvalidOperationException("Não foi possível iniciar o instalador da atualização.");
                try {
                    var waits = Stopwatch.StartNew();
                    // Polls every 50 ms, checking error.txt before ready, and gives up after 30
                    // seconds or when the helper exits without writing ready.
                    while (true) {
                        token.ThrowIfCancellationRequested();
                        string failure = Path.Combine(job, "error.txt");
                        if (File.Exists(failure)) throw new InvalidOperationException(ReadBounded(failure, 8192));
                        if (File.Exists(Path.Combine(job, "ready"))) break;
                        if (helperProcess.HasExited) throw new InvalidOperationException("O instalador de atualização encerrou antes de ficar pronto.");
                        if (waits.ElapsedMilliseconds > 30000) throw new TimeoutException("O instalador demorou para responder. Tente novamente.");
                        // WaitOne returns early when the token is cancelled, and the next pass
                        // then throws.
                        token.WaitHandle.WaitOne(50);
                    }
                } catch {
                    // Any failure, including cancellation or timeout, leaves a cancel file. The
                    // helper polls for it through ThrowIfCancelled, so it stops instead of
                    // installing after the app has given up.
                    File.WriteAllText(Path.Combine(job, "cancel"), "cancel");
                    throw;
                }
            }
        }

        /// <summary>
        /// Binds the real cache root, own location, mutex names, verifier and failure writer, with
        /// a 60-second limit for the parent to exit.
        /// </summary>
        internal static int RunHelper(string jobDirectory) {
            return RunPrepared(jobDirectory, CacheRoot, Assembly.GetExecutingAssembly().Location, UpdateMutexName,
                "Local\\ElveLia-Guardian-" + Environment.UserName, UpdateClient.VerifyPreparedUpdate,
                BoostEngine.HasPendingRestoration, WriteFailure, 60000);
        }

        /// <summary>
        /// Returns 0 after installing and relaunching and 1 on any failure. Every environment
        /// dependency comes in as a parameter.
        /// </summary>
        internal static int RunPrepared(string jobDirectory, string cacheRoot, string helperPath, string updateMarker,
            string guardianMarker, Func<string, string, string, VerifiedUpdate> verify, Func<bool> pendingRestoration,
            Action<string> reportFailure, int parentTimeoutMs) {
            string job = null; string installed = null;
            // These flags decide the catch path: prepared means ready was written, and
            // parentClosed means the app is gone and must be relaunched.
            bool parentClosed = false, prepared = false;
            try {
                job = ValidateJobDirectory(jobDirectory, cacheRoot, helperPath);
                var ticket = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<InstallTicket>(ReadBounded(Path.Combine(job, "job.json"), 8192));
                // FileName must look like elveLia-Setup-1.2.3-Windows-x64.exe, so it can only name
                // a file directly inside the job folder.
                if (ticket == null || ticket.ParentId <= 0 || ticket.ParentStartTicks <= 0 || string.IsNullOrEmpty(ticket.InstallDirectory) || !Regex.IsMatch(ticket.FileName ?? "", @"\AelveLia-Setup-[0-9]+\.[0-9]+\.[0-9]+-Windows-x64\.exe\z"))
                    throw new InvalidDataException("Dados da atualização inválidos.");
                string installDirectory = Path.GetFullPath(ticket.InstallDirectory);
                EnsureRegularPath(installDirectory);
                installed = Path.Combine(installDirectory, "elveLia.exe");
                string envelope = ReadBounded(Path.Combine(job, "release.json"), 32768);
                string installer = Path.Combine(job, ticket.FileName);
                EnsureRegularPath(installer);
                // This first verification only fails early, before the mutex is taken; its result
                // is disposed at once.
                using (var validation = verify(envelope, installer, installDirectory)) { }
                bool isNewCoordinator;
                // The mutex is created owned. If isNewCoordinator is false, another process
                // already created it, so this run stops.
                using (var mutex = new Mutex(true, updateMarker, out isNewCoordinator)) {
                    if (!isNewCoordinator) throw new InvalidOperationException("Outra atualização já está em andamento.");
                    using (Process parent = Process.GetProcessById(ticket.ParentId)) {
                        // Rejects a parent that is this helper itself, one whose start time
                        // differs from the ticket, or one whose main module is not the installed
                        // elveLia.exe.
                        if (parent.Id == NativeMethods.CurrentProcessId || parent.StartTime.ToUniversalTime().Ticks != ticket.ParentStartTicks
                            || !String.Equals(Path.GetFullPath(parent.MainModule.FileName), installed, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("O aplicativo que iniciou a atualização mudou.");
                        if (pendingRestoration()) throw new InvalidOperationException("Há uma restauração de sessão pendente. A instalação foi preservada.");
                        ThrowIfCancelled(job);
                        // Ready is written only after the mutex is held and the parent is
                        // validated. The parent's polling loop then returns, and the helper waits
                        // for it to exit.
                        File.WriteAllText(Path.Combine(job, "ready"), "ready"); prepared = true;
                        var elapsed = Stopwatch.StartNew();
                        // Checks for cancel every 100 ms and times out after parentTimeoutMs.
                        while (!parent.WaitForExit(100)) {
                            ThrowIfCancelled(job);
                            if (elapsed.ElapsedMilliseconds >= parentTimeoutMs)
                                throw new TimeoutException("O elveLia não encerrou a tempo. Feche o app e tente atualizar novamente.");
                        }
                        parentClosed = true;
                    }
                    // Waits up to 30 seconds for the guardian mutex to disappear before touching
                    // the installation.
                    WaitForMarkerToClose(guardianMarker, job, 30000);
                    ThrowIfCancelled(job);
                    if (pendingRestoration()) throw new InvalidOperationException("A sessão ainda precisa ser restaurada. A versão anterior foi mantida.");
                    // Time has passed while waiting, so the paths are checked and the installer
                    // verified again just before it runs.
                    EnsureRegularPath(installer); EnsureRegularPath(installDirectory);
                    using (var validation = verify(envelope, installer, installDirectory))
                    using (Process setup = Process.Start(new ProcessStartInfo(validation.InstallerPath, InstallerArguments(installDirectory)) {
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = job
                    })) {
                        if (setup == null) throw new InvalidOperationException("Não foi possível executar a atualização.");
                        setup.WaitForExit();
                        if (setup.ExitCode != 0) throw new InvalidOperationException("O instalador retornou o código " + setup.ExitCode + ". Abra o elveLia e tente novamente.");
                        if (!File.Exists(installed) || AssemblyName.GetAssemblyName(installed).Version.ToString(3) != validation.Version) throw new InvalidDataException("A instalação não confirmou a nova versão.");
                        File.WriteAllText(Path.Combine(job, "complete"), validation.Version);
                    }
                }
                // The restart happens after the mutex is disposed, so the relaunched app does not
                // see an update in progress.
                Restart(installed);
                return 0;
            } catch (Exception ex) {
                // The parent may still be polling, so the reason goes into error.txt; a write
                // failure here is ignored.
                if (job != null) { try { File.WriteAllText(Path.Combine(job, "error.txt"), ex.Message); } catch { } }
                if (prepared) {
                    // Only when the app has already closed is a receipt written and the existing
                    // installation relaunched. Before that, the parent is still running and reads
                    // error.txt itself.
                    if (parentClosed && installed != null) { try { reportFailure("A atualização não foi concluída: " + ex.Message); } catch { } try { Restart(installed); } catch { } }
                }
                return 1;
            }
        }

        internal static string InstallerArguments(string installDirectory) {
            // The fully resolved path follows /D= unquoted, which is why quotes and line breaks
            // are refused; for example C:\Apps\elveLia becomes "/S /D=C:\Apps\elveLia".
            string directory = Path.GetFullPath(installDirectory);
            if (directory.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0 || !Path.IsPathRooted(installDirectory))
                throw new InvalidDataException("Pasta de instalação inválida.");
            return "/S /D=" + directory;
        }

        internal static string ValidateJobDirectory(string directory, string cacheRoot, string helperPath) {
            // Trailing separators are trimmed so that GetDirectoryName returns the real parent,
            // allowing the exact comparison with the cache root.
            string job = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string root = Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar);
            // The job must be a direct child of the cache root, carry the generated name, and
            // contain the running helper.
            if (!String.Equals(Path.GetDirectoryName(job), root, StringComparison.OrdinalIgnoreCase)
                || !Regex.IsMatch(Path.GetFileName(job), @"\Ainstall-[a-f0-9]{32}\z")
                || !String.Equals(Path.GetFullPath(helperPath), Path.Combine(job, "elveLia.Update.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Pasta do atualizador inválida.");
            EnsureRegularPath(job);
            return job;
        }

        private static void EnsureRegularPath(string path) {
            // Walks from the path up through each ancestor to the root. GetAttributes throws for a
            // missing component, so every component must already exist.
            for (string item = Path.GetFullPath(path); !String.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("A pasta de atualização contém um redirecionamento de arquivos.");
        }

        private static void Restart(string path) {
            // Starts the executable without arguments from its own folder; the process handle is
            // released at once.
            using (Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) })) { }
        }

        /// <summary>
        /// The parent serializes this ticket to job.json, and the helper reads and validates it.
        /// </summary>
        internal sealed class InstallTicket {
            public int ParentId { get; set; }
            public long ParentStartTicks { get; set; }
            public string InstallDirectory { get; set; }
            public string FileName { get; set; }
        }

        /// <summary>
        /// The cancel file is the parent's only way to stop the helper before the installer runs.
        /// </summary>
        private static void ThrowIfCancelled(string job) { if (File.Exists(Path.Combine(job, "cancel"))) throw new OperationCanceledException("Atualização cancelada; a instalação foi preservada."); }

        /// <summary>
        /// Other exceptions, such as a denied open, propagate instead of returning false.
        /// </summary>
        private static bool MarkerExists(string name) { try { using (Mutex.OpenExisting(name)) return true; } catch (WaitHandleCannotBeOpenedException) { return false; } }
        private static void WaitForMarkerToClose(string name, string job, int timeoutMs) {
            var elapsed = Stopwatch.StartNew();
            // Polls every 100 ms, stopping on cancel or after timeoutMs.
            while (MarkerExists(name)) {
                ThrowIfCancelled(job);
                if (elapsed.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("Aguarde o elveLia concluir a restauração e tente atualizar novamente.");
                Thread.Sleep(100);
            }
        }
        private static string ReadBounded(string path, int maxBytes) {
            EnsureRegularPath(path);
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The length check rejects a large file up front. The buffer of maxBytes + 1 also
                // catches a file that grows while it is read, for example a 8193rd byte when
                // maxBytes is 8192.
                if (input.Length > maxBytes) throw new InvalidDataException("Arquivo de atualização excede o limite.");
                byte[] data = new byte[maxBytes + 1]; int filled = 0, read;
                while ((read = input.Read(data, filled, data.Length - filled)) > 0) { filled += read; if (filled > maxBytes) throw new InvalidDataException("Arquivo de atualização excede o limite."); }
                // Strict decoding throws on invalid UTF-8 instead of substituting characters.
                return new UTF8Encoding(false, true).GetString(data, 0, filled);
            }
        }
        private static void WriteFailure(string message) {
            // Overwrites any earlier receipt, so only the latest failure is kept.
            Directory.CreateDirectory(CacheRoot);
            File.WriteAllText(Path.Combine(CacheRoot, "last-failure.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new FailureReceipt { Message = message, UtcTicks = DateTime.UtcNow.Ticks }));
        }
        internal static string ConsumeFailure() {
            string file = Path.Combine(CacheRoot, "last-failure.json");
            // The receipt is deleted as soon as it is read, so each message is returned at most
            // once.
            try { if (!File.Exists(file)) return null; var r = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<FailureReceipt>(ReadBounded(file, 8192)); File.Delete(file);
                // Accepts only a timestamp within the past day that is not in the future. Any read
                // or parse error yields null.
                if (r != null && r.UtcTicks <= DateTime.UtcNow.Ticks && r.UtcTicks > DateTime.UtcNow.AddDays(-1).Ticks) return r.Message; } catch { }
            return null;
        }
        private sealed class FailureReceipt { public string Message { get; set; } public long UtcTicks { get; set; } }
    }
}
