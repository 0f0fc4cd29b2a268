/*
 * Runs a tuning session around one chosen process of the current user: GetProcesses lists
 * same-session processes owned by this account, and Start raises the chosen process's priority,
 * lowers or asks to close other selected processes, and may switch to the high-performance power
 * scheme. Each priority or power change is written to an XML journal before it is made. Tick hands
 * back any value changed from outside, and Stop restores what is still in place, renaming the
 * journal to restored.xml once nothing is pending. An exclusive handle on engine.lock allows one
 * session or recovery at a time, and leftover journals are replayed by Start and RecoverPending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ElveLia
{
    /// <summary>
    /// Public instance methods and properties take the sync monitor, so calls from a timer and from
    /// the UI are serialized; the private helpers assume the caller already holds it.
    /// </summary>
    public sealed class BoostEngine : IDisposable
    {
        /// <summary>
        /// Full path of the data directory; it holds engine.lock, recovery.log and the sessions
        /// folder with one subfolder per session.
        /// </summary>
        private readonly string storageRoot;
        /// <summary>
        /// Account SID captured once; it is compared with each journal's owner during recovery and
        /// passed to every ownership check in OpenVerified.
        /// </summary>
        private readonly string userSid;
        /// <summary>
        /// Executable path of this process, passed as the last argument to the protection checks so
        /// they can recognise the engine's own executable.
        /// </summary>
        private readonly string ownPath;
        private readonly int sessionId;
        private readonly int ownProcessId;
        /// <summary>
        /// Start time of this process; together with ownProcessId it forms the CPU-reading key
        /// Sample uses for the engine's own usage.
        /// </summary>
        private readonly long ownStartTicks;
        /// <summary>
        /// Single monitor guarding all mutable state below; C# locks are re-entrant, so properties
        /// read from inside locked methods do not deadlock.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Snapshot of the latest GetProcesses call keyed by PID; Start acts only on background
        /// PIDs found here, and uses the stored entry (start time, path, protection) rather than
        /// anything the caller passes.
        /// </summary>
        private readonly Dictionary<int, ProcessEntry> listed = new Dictionary<int, ProcessEntry>();
        /// <summary>
        /// Previous CPU time per process, keyed "pid:startTicks" so a reused PID with a new start
        /// time starts from a fresh baseline instead of producing a bogus delta.
        /// </summary>
        private readonly Dictionary<string, CpuReading> cpuReadings =
            new Dictionary<string, CpuReading>(StringComparer.Ordinal);
        /// <summary>
        /// Processes this session asked to close; UpdateCloseRequests polls them until they exit,
        /// and Start clears the list for each new session.
        /// </summary>
        private readonly List<CloseRequest> closeRequests = new List<CloseRequest>();
        /// <summary>
        /// Open handle on engine.lock held from Start until Stop; while it is open, TryLock in any
        /// other engine or recovery returns null.
        /// </summary>
        private FileStream sessionLock;
        /// <summary>
        /// In-memory copy of the current session's restore.xml; every Complete flag change that
        /// must survive a crash is followed by SaveJournal.
        /// </summary>
        private Journal journal;
        private bool active;
        private bool disposed;
        /// <summary>
        /// Clone of the selected game, set by Start and cleared by Stop; Tick ends the session as
        /// soon as this process can no longer be verified.
        /// </summary>
        private ProcessEntry game;
        /// <summary>
        /// Starts as the sessions folder and is replaced by the per-session folder in Start;
        /// WriteLog appends session.log to whichever folder this names, and the value is kept after
        /// Stop so callers can still find the last session's files.
        /// </summary>
        private string sessionDirectory;
        /// <summary>
        /// Last system idle and total CPU counters; Sample reports usage only from the difference
        /// between two successive readings.
        /// </summary>
        private ulong previousIdle;
        private ulong previousTotal;
        /// <summary>
        /// False until the first successful counter read, so the first Sample leaves CpuPercent
        /// unset and only later samples have a baseline.
        /// </summary>
        private bool hasCpuSample;
        /// <summary>
        /// Outcome counters shown to the caller; Start resets them, and Stop leaves them as they
        /// were so the final result stays readable.
        /// </summary>
        private int failedActionCount;
        private int unchangedActionCount;
        private int closeRequestedCount;
        private int closedProcessCount;

        /// <summary>
        /// Raised by WriteLog with the timestamped line while sync is held; handlers run on the
        /// calling thread, any exception they throw is swallowed, and they may read the engine's
        /// properties because the monitor is re-entrant.
        /// </summary>
        public event Action<string> Log;

        public bool IsActive
        {
            get { lock (sync) return active; }
        }

        /// <summary>
        /// Returns a copy so the caller cannot change the identity Tick and Sample verify against.
        /// </summary>
        public ProcessEntry Game
        {
            get
            {
                lock (sync) return Clone(game);
            }
        }

        public string SessionDirectory
        {
            get
            {
                lock (sync) return sessionDirectory;
            }
        }

        /// <summary>
        /// Counts priority changes the engine still holds: read back as applied and not yet handed
        /// back or restored. For example, with one change confirmed, one marked complete after an
        /// external change and one whose write failed, the result is 1; it is 0 whenever no session
        /// is active.
        /// </summary>
        public int AppliedPriorityCount
        {
            get
            {
                lock (sync)
                {
                    int total = 0;
                    if (active && journal != null)
                        foreach (PriorityChange change in journal.Priorities)
                            if (change.Confirmed && !change.Complete)
                                total++;
                    return total;
                }
            }
        }

        /// <summary>
        /// True only while the power change exists, was read back as the high-performance scheme,
        /// and has not yet been restored or handed back.
        /// </summary>
        public bool IsPowerApplied
        {
            get
            {
                lock (sync)
                {
                    return active && journal != null && journal.Power != null &&
                        journal.Power.Confirmed && !journal.Power.Complete;
                }
            }
        }

        public int FailedActionCount
        {
            get { lock (sync) return failedActionCount; }
        }

        public int UnchangedActionCount
        {
            get { lock (sync) return unchangedActionCount; }
        }

        public int CloseRequestedCount
        {
            get { lock (sync) return closeRequestedCount; }
        }

        public int ClosedProcessCount
        {
            get { lock (sync) return closedProcessCount; }
        }

        /// <summary>
        /// Per-user storage under the local application data folder, used by the public constructor
        /// and the static recovery entry points.
        /// </summary>
        private static string DefaultRoot
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ElveLia"
                );
            }
        }

        public BoostEngine() : this(DefaultRoot) { }

        /// <summary>
        /// Captures this process's identity once; the session ID, SID and path obtained here are
        /// the reference for every later eligibility check.
        /// </summary>
        internal BoostEngine(string dataDirectory)
        {
            storageRoot = Path.GetFullPath(dataDirectory);
            sessionDirectory = Path.Combine(storageRoot, "sessions");
            userSid = NativeMethods.CurrentUserSid();
            ownProcessId = NativeMethods.CurrentProcessId;
            sessionId = NativeMethods.ProcessSessionId(ownProcessId);
            using (NativeMethods.QueryHandle own = NativeMethods.OpenQuery(ownProcessId))
            {
                ownPath = NativeMethods.ProcessPath(own);
                ownStartTicks = NativeMethods.ProcessStartTicks(own);
            }
        }

        /// <summary>
        /// Builds the selectable list: processes outside this Windows session or not owned by this
        /// account are skipped, and a process that exits or denies access mid-read is dropped by
        /// the catches below instead of failing the whole call. The result is also recorded in
        /// listed, replacing the previous snapshot.
        /// </summary>
        public List<ProcessEntry> GetProcesses()
        {
            lock (sync)
            {
                EnsureNotDisposed();
                List<ProcessEntry> result = new List<ProcessEntry>();
                listed.Clear();
                foreach (Process candidate in Process.GetProcesses())
                {
                    // Each Process object from the enumeration is disposed, including those
                    // skipped by continue.
                    using (Process process = candidate)
                    {
                        try
                        {
                            if (candidate.SessionId != sessionId)
                                continue;
                            using (NativeMethods.QueryHandle query = NativeMethods.OpenQuery(candidate.Id))
                            {
                                if (!NativeMethods.IsOwnedByCurrentUser(query, userSid))
                                    continue;
                                string path = NativeMethods.ProcessPath(query);
                                ProcessEntry entry = new ProcessEntry
                                {
                                    Id = candidate.Id,
                                    StartTicks = NativeMethods.ProcessStartTicks(query),
                                    Name = candidate.ProcessName,
                                    Title = candidate.MainWindowTitle,
                                    Path = path,
                                    IsProtected = NativeMethods.IsProtected(candidate, path, ownPath)
                                };
                                // Working set converted from bytes to MiB, e.g. 524288000 bytes
                                // gives 500.0; if the read fails, MemoryMb keeps its default.
                                try { entry.MemoryMb = candidate.WorkingSet64 / 1048576.0; }
                                catch { }
                                try
                                {
                                    // The first listing of a process has no baseline and yields 0;
                                    // a later listing yields usage since the previous reading of
                                    // the same PID and start time.
                                    entry.CpuPercent = ReadProcessCpu(
                                        entry.Id,
                                        entry.StartTicks,
                                        NativeMethods.ProcessCpuSeconds(query)
                                    );
                                }
                                catch { }
                                result.Add(entry);
                                // A separate copy is stored so that edits to the returned entries
                                // do not change what Start later acts on.
                                listed[entry.Id] = Clone(entry);
                            }
                        }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { }
                        catch (NotSupportedException) { }
                    }
                }
                // Unprotected entries come first (false sorts before true), then by memory,
                // largest first; e.g. A unprotected 500 MB, B protected 900 MB, C unprotected 800
                // MB sort as C, A, B.
                result.Sort(delegate(ProcessEntry a, ProcessEntry b)
                {
                    int byProtection = a.IsProtected.CompareTo(b.IsProtected);
                    return byProtection != 0 ? byProtection : b.MemoryMb.CompareTo(a.MemoryMb);
                });
                // Bounds the reading cache; after a clear, every process's next reading starts
                // from a new baseline and reports 0.
                if (cpuReadings.Count > 4096)
                    cpuReadings.Clear();
                return result;
            }
        }

        /// <summary>
        /// Produces one dashboard sample. Calls should be spaced apart, because CPU figures are
        /// deltas against the previous call's counters.
        /// </summary>
        public SystemSnapshot Sample()
        {
            lock (sync)
            {
                EnsureNotDisposed();
                SystemSnapshot data = new SystemSnapshot();
                ulong idle;
                ulong total;
                if (NativeMethods.ReadCpuTimes(out idle, out total))
                {
                    // The guards rule out a zero or negative interval and an unsigned underflow.
                    // Example: previous idle 1000 and total 4000, now idle 1300 and total 5000,
                    // gives 300 idle of 1000 ticks, so 100 × (1 − 0.3) = 70%.
                    if (hasCpuSample && total > previousTotal && idle >= previousIdle)
                    {
                        double deltaIdle = idle - previousIdle;
                        double deltaTotal = total - previousTotal;
                        data.CpuPercent = Clamp(100.0 * (1.0 - deltaIdle / deltaTotal));
                    }
                    previousIdle = idle;
                    previousTotal = total;
                    hasCpuSample = true;
                }

                NativeMethods.MemoryStatus memory = new NativeMethods.MemoryStatus();
                // The status structure must carry its own size before the native call fills it.
                memory.Length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(
                    typeof(NativeMethods.MemoryStatus)
                );
                if (NativeMethods.GlobalMemoryStatusEx(ref memory))
                {
                    data.MemoryTotalMb = memory.TotalPhysical / 1048576.0;
                    data.MemoryUsedMb = (memory.TotalPhysical - memory.AvailablePhysical) / 1048576.0;
                }

                NativeMethods.PowerStatus power;
                // A failed status read, or an unknown line status, counts as not on battery.
                data.OnBattery = NativeMethods.GetSystemPowerStatus(out power) && power.ACLineStatus == 0;
                using (NativeMethods.QueryHandle own = NativeMethods.OpenQuery(ownProcessId))
                {
                    data.AppMemoryMb = NativeMethods.ProcessMemoryMb(own);
                    data.AppCpuPercent = ReadProcessCpu(
                        ownProcessId,
                        ownStartTicks,
                        NativeMethods.ProcessCpuSeconds(own)
                    );
                }
                // Game figures are filled only when the game still passes identity checks; any
                // failure leaves them at their defaults, and ending the session is left to Tick.
                if (active && game != null)
                {
                    try
                    {
                        // Eligibility is not required here, so a game that has since become
                        // protected can still be measured.
                        using (VerifiedProcess selected = OpenVerified(game, false))
                        {
                            if (selected != null)
                            {
                                data.GameMemoryMb = selected.MemoryMb;
                                data.GameCpuPercent = ReadProcessCpu(
                                    game.Id,
                                    game.StartTicks,
                                    selected.CpuSeconds
                                );
                            }
                        }
                    }
                    catch { }
                }
                data.ManagedCount = AppliedPriorityCount;
                return data;
            }
        }

        /// <summary>
        /// Order matters: arguments and the game are validated, the lock is taken, leftover
        /// journals are restored, and an empty journal is saved before any change is made, so that
        /// a crash after the first change still leaves a record to restore from.
        /// </summary>
        public void Start(ProcessEntry selectedGame, BoostOptions options)
        {
            if (selectedGame == null)
                throw new ArgumentNullException("selectedGame");
            if (options == null)
                throw new ArgumentNullException("options");
            lock (sync)
            {
                EnsureNotDisposed();
                if (active)
                    throw new InvalidOperationException("Já existe uma sessão de boost ativa.");
                // The verified handle is only a check here and is released immediately; null means
                // the game exited or its start time changed, while a protected process or changed
                // identity throws from OpenVerified.
                using (VerifiedProcess target = OpenVerified(selectedGame, true))
                {
                    if (target == null)
                        throw new InvalidOperationException(
                            "O jogo selecionado encerrou ou mudou. Atualize a lista de processos."
                        );
                }
                Directory.CreateDirectory(storageRoot);
                // Null when any engine or recovery already has engine.lock open, or it cannot be
                // opened.
                sessionLock = TryLock(storageRoot);
                if (sessionLock == null)
                    throw new InvalidOperationException(
                        "Outra sessão do elveLia está ativa ou a restauração está em andamento."
                    );
                try
                {
                    // Journals left pending by earlier runs are restored under the same lock
                    // before new changes are recorded.
                    RecoverUnderLock(storageRoot, userSid, sessionId, ownPath, WriteLog);
                    game = Clone(selectedGame);
                    // Folder name is a UTC yyyyMMddTHHmmss stamp, a dash and the 32 hex digits of
                    // a new GUID, so names sort by time and cannot collide.
                    sessionDirectory = Path.Combine(
                        storageRoot,
                        "sessions",
                        DateTime.UtcNow.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) +
                            "-" + Guid.NewGuid().ToString("N")
                    );
                    Directory.CreateDirectory(sessionDirectory);
                    journal = new Journal
                    {
                        FileName = Path.Combine(sessionDirectory, "restore.xml"),
                        OwnerSid = userSid
                    };
                    // Writing the journal before active becomes true makes restore.xml exist
                    // before any change can be applied.
                    SaveJournal(journal);
                    failedActionCount = 0;
                    unchangedActionCount = 0;
                    closeRequestedCount = 0;
                    closedProcessCount = 0;
                    closeRequests.Clear();
                    active = true;
                    WriteLog("Sessão iniciada: " + game.Name + " (PID " + game.Id +
                        "). Ajustes serão restaurados ao terminar.");
                    if (options.PrioritizeGame)
                        ApplyPriority(game, ProcessPriorityClass.AboveNormal, true);

                    // Skips the game's own PID and duplicates, so each background process is
                    // handled at most once per Start.
                    HashSet<int> changedPids = new HashSet<int>();
                    if (options.BackgroundIds != null)
                    {
                        foreach (int pid in options.BackgroundIds)
                        {
                            if (pid == game.Id || !changedPids.Add(pid))
                                continue;
                            ProcessEntry selected;
                            // Only PIDs from the most recent GetProcesses are accepted; anything
                            // else counts as unchanged and is left alone.
                            if (!listed.TryGetValue(pid, out selected))
                            {
                                unchangedActionCount++;
                                WriteLog("PID " + pid + ": seleção antiga; atualize a lista antes de " +
                                    "selecionar novamente.");
                                continue;
                            }
                            if (selected.IsProtected)
                            {
                                unchangedActionCount++;
                                WriteLog(selected.Name +
                                    ": processo protegido; nenhum ajuste aplicado.");
                                continue;
                            }
                            // Lowering and closing are independent options; with both set, a
                            // process may first get a journaled priority change and then be asked
                            // to close.
                            if (options.ReduceBackground)
                                ApplyPriority(selected, ProcessPriorityClass.BelowNormal, false);
                            if (options.CloseSelected)
                                RequestClose(selected);
                        }
                    }
                    if (options.PerformancePower)
                        ApplyPower();
                    WriteLog(AppliedPriorityCount > 0 || IsPowerApplied
                        ? "Sessão ativa com ajustes confirmados. Acompanhe os resultados no painel."
                        : "Monitoramento ativo sem ajuste de prioridade ou energia confirmado. " +
                          "Pedidos de fechamento ainda podem estar pendentes.");
                }
                catch
                {
                    // If the session had started, Stop restores whatever was applied and releases
                    // the lock; otherwise only the lock is released. The original exception is
                    // always rethrown.
                    if (active)
                        Stop();
                    else
                        ReleaseLock();
                    throw;
                }
            }
        }

        /// <summary>
        /// Periodic check while a session is active: close requests are polled first, then the game
        /// is verified and the session ends if it is gone or unverifiable; finally each pending
        /// change is re-read and either confirmed or handed back. The journal is saved only when a
        /// Complete flag changed, since Confirmed is not stored in the file.
        /// </summary>
        public void Tick()
        {
            lock (sync)
            {
                EnsureNotDisposed();
                if (!active)
                    return;
                UpdateCloseRequests();
                try
                {
                    using (VerifiedProcess target = OpenVerified(game, false))
                    {
                        if (target == null)
                        {
                            WriteLog("O jogo encerrou. Finalizando a sessão.");
                            Stop();
                            return;
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    WriteLog("Não foi possível confirmar o jogo; finalizando para restaurar os ajustes.");
                    Stop();
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Raised by OpenVerified when the game's session, owner or executable path no
                    // longer matches; the session ends without its own message.
                    Stop();
                    return;
                }
                bool changed = false;
                foreach (PriorityChange change in journal.Priorities)
                {
                    if (change.Complete)
                        continue;
                    try
                    {
                        // Eligibility is required, so a process that became protected throws, is
                        // caught below and stays pending for Stop.
                        using (VerifiedProcess current = OpenVerified(change.Entry, true))
                        {
                            if (current == null)
                            {
                                // The process is gone or its PID now belongs to a newer process,
                                // so there is nothing left to restore.
                                change.Complete = true;
                                changed = true;
                                continue;
                            }
                            // A priority that no longer equals the applied value was changed from
                            // outside; the change is closed without writing the original back.
                            if (current.Priority != change.Applied)
                            {
                                change.Complete = true;
                                changed = true;
                                WriteLog(change.Entry.Name + ": prioridade alterada externamente; " +
                                    "controle devolvido sem sobrescrever a alteração.");
                            }
                            else
                            {
                                change.Confirmed = true;
                            }
                        }
                    }
                    catch (System.ComponentModel.Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
                if (journal.Power != null && !journal.Power.Complete)
                {
                    // A null result means the scheme could not be read; when that happens on mains
                    // power, the change is neither confirmed nor closed on this tick.
                    Guid? current = NativeMethods.ActivePowerScheme();
                    if (current.HasValue && current.Value != journal.Power.Applied)
                    {
                        journal.Power.Complete = true;
                        changed = true;
                        WriteLog("Plano de energia alterado externamente; seleção preservada.");
                    }
                    else if (!NativeMethods.IsOnAcPower())
                    {
                        // Leaving mains power ends the power change: RestorePower returns true
                        // when it restored the original or found an external scheme, and false
                        // keeps the change pending for the next tick.
                        if (RestorePower(journal.Power, WriteLog))
                            changed = true;
                        WriteLog("Alimentação da tomada indisponível; encerrado o ajuste de energia " +
                            "desta sessão.");
                    }
                    else if (current.HasValue)
                    {
                        journal.Power.Confirmed = true;
                    }
                }
                if (changed)
                    SaveJournal(journal);
            }
        }

        /// <summary>
        /// Safe to call when idle, where it only releases the lock. When active, it restores under
        /// the lock and logs any exception instead of throwing; the finally block always clears the
        /// session and releases engine.lock, so a journal still pending stays as restore.xml for
        /// the next Start or RecoverPending.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                if (!active)
                {
                    ReleaseLock();
                    return;
                }
                try
                {
                    UpdateCloseRequests();
                    // Restore happens before the save so the saved file carries the updated
                    // Complete flags.
                    RestoreJournal(journal, userSid, sessionId, ownPath, WriteLog);
                    SaveJournal(journal);
                    bool pending = HasPending(journal);
                    WriteLog(pending
                        ? "Sessão encerrada. Há restauração pendente por bloqueio do Windows; " +
                          "será tentada na próxima abertura."
                        : "Sessão encerrada. Ajustes restaurados; alterações externas foram preservadas.");
                    // Only a fully resolved journal is renamed; a partly restored one keeps its
                    // name so recovery finds it.
                    if (!pending)
                        CompleteJournal(journal);
                }
                catch (Exception error)
                {
                    WriteLog("Restauração pendente registrada: " + error.Message);
                }
                finally
                {
                    active = false;
                    game = null;
                    ReleaseLock();
                }
            }
        }

        public static void RecoverPending()
        {
            RecoverPending(DefaultRoot);
        }

        public static bool HasPendingRestoration()
        {
            return HasPendingRestoration(DefaultRoot);
        }

        /// <summary>
        /// Errs toward reporting work: true when any session folder contains restore.xml, when the
        /// sessions folder or a subfolder is a reparse point, or when any filesystem call throws;
        /// false only when the scan completes cleanly without a match.
        /// </summary>
        internal static bool HasPendingRestoration(string dataDirectory)
        {
            try
            {
                string sessions = Path.Combine(Path.GetFullPath(dataDirectory), "sessions");
                if (!Directory.Exists(sessions))
                    return false;
                if ((File.GetAttributes(sessions) & FileAttributes.ReparsePoint) != 0)
                    return true;
                foreach (string directory in Directory.GetDirectories(sessions))
                {
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                        return true;
                    if (File.Exists(Path.Combine(directory, "restore.xml")))
                        return true;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Restores leftover journals without an engine instance, using the current process's SID,
        /// session and path for the ownership checks. It returns quietly when the root is missing
        /// or engine.lock is held, so an active session defers recovery.
        /// </summary>
        internal static void RecoverPending(string dataDirectory)
        {
            string root = Path.GetFullPath(dataDirectory);
            if (!Directory.Exists(root))
                return;
            using (FileStream recoveryLock = TryLock(root))
            {
                if (recoveryLock == null)
                    return;
                using (NativeMethods.QueryHandle current = NativeMethods.OpenQuery(
                    NativeMethods.CurrentProcessId))
                {
                    RecoverUnderLock(
                        root,
                        NativeMethods.CurrentUserSid(),
                        NativeMethods.ProcessSessionId(NativeMethods.CurrentProcessId),
                        NativeMethods.ProcessPath(current),
                        delegate(string message)
                        {
                            try
                            {
                                File.AppendAllText(
                                    Path.Combine(root, "recovery.log"),
                                    DateTime.Now.ToString("s", CultureInfo.InvariantCulture) +
                                    " " + message + Environment.NewLine,
                                    Encoding.UTF8
                                );
                            }
                            catch { }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Ends any active session before marking the engine disposed; a second call does nothing.
        /// Afterwards GetProcesses, Sample, Start and Tick throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                Stop();
                disposed = true;
            }
        }

        /// <summary>
        /// The game may only be raised and background processes only lowered, compared by
        /// PriorityRank: a game already at High (rank 4) against AboveNormal (3) is left alone, as
        /// is a background process at Idle (0) against BelowNormal (1). Every skip or failure
        /// increments one of the outcome counters.
        /// </summary>
        private void ApplyPriority(ProcessEntry entry, ProcessPriorityClass desired, bool isGame)
        {
            try
            {
                using (VerifiedProcess target = OpenVerified(entry, true))
                {
                    if (target == null)
                    {
                        unchangedActionCount++;
                        WriteLog(entry.Name + ": processo encerrou; ignorado.");
                        return;
                    }
                    ProcessPriorityClass original = target.Priority;
                    bool alreadyAdequate = isGame
                        ? PriorityRank(original) >= PriorityRank(desired)
                        : PriorityRank(original) <= PriorityRank(desired);
                    if (alreadyAdequate)
                    {
                        unchangedActionCount++;
                        WriteLog(entry.Name + ": prioridade já adequada; mantida em " + original + ".");
                        return;
                    }
                    PriorityChange change = new PriorityChange
                    {
                        Entry = Clone(entry),
                        Original = original,
                        Applied = desired
                    };
                    // The change is journaled before the priority is written, so a crash between
                    // the two still leaves an entry to restore; a change that never took effect is
                    // later found to differ and is left untouched.
                    journal.Priorities.Add(change);
                    SaveJournal(journal);
                    try
                    {
                        target.Priority = desired;
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // The write failed and the old value is still in place, so the entry is
                        // closed and nothing will be restored for it.
                        change.Complete = true;
                        SaveJournal(journal);
                        failedActionCount++;
                        WriteLog(entry.Name + ": Windows/anticheat não permitiu ajustar a prioridade (" +
                            ex.NativeErrorCode + ").");
                        return;
                    }
                    // Success is judged by reading the priority back, not by the absence of an
                    // exception.
                    change.Confirmed = target.Priority == desired;
                    if (change.Confirmed)
                    {
                        WriteLog(entry.Name + ": prioridade confirmada " + original +
                            " → " + desired + ".");
                    }
                    else
                    {
                        // Another actor reset the value right away; the entry is closed so restore
                        // will not overwrite it.
                        change.Complete = true;
                        SaveJournal(journal);
                        unchangedActionCount++;
                        WriteLog(entry.Name + ": prioridade solicitada não permaneceu aplicada; " +
                            "valor externo preservado.");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception error)
            {
                failedActionCount++;
                WriteLog(entry.Name + ": não foi possível consultar/confirmar a prioridade (" +
                    error.NativeErrorCode + ").");
            }
            catch (InvalidOperationException error)
            {
                failedActionCount++;
                WriteLog(entry.Name + ": prioridade não alterada: " + error.Message);
            }
        }

        /// <summary>
        /// Sends at most one normal close request per process and does not journal it: nothing is
        /// reopened on restore. Processes without a main window are not touched, and a process that
        /// exits before the request counts as unchanged.
        /// </summary>
        private void RequestClose(ProcessEntry entry)
        {
            try
            {
                using (VerifiedProcess target = OpenVerified(entry, true))
                {
                    if (target == null)
                    {
                        unchangedActionCount++;
                        return;
                    }
                    // GetProcessById throws ArgumentException when no process with that ID is
                    // running, which the last catch treats as already exited.
                    using (Process process = Process.GetProcessById(entry.Id))
                    {
                        if (process.MainWindowHandle == IntPtr.Zero)
                        {
                            unchangedActionCount++;
                            WriteLog(entry.Name + ": sem janela principal; feche manualmente se " +
                                "desejar liberar memória.");
                            return;
                        }
                        // CloseMainWindow only posts the close message; whether the process
                        // actually exits is checked later by UpdateCloseRequests.
                        bool requested = process.CloseMainWindow();
                        if (requested)
                        {
                            closeRequestedCount++;
                            closeRequests.Add(new CloseRequest { Entry = Clone(entry) });
                        }
                        else
                        {
                            unchangedActionCount++;
                        }
                        WriteLog(requested
                            ? entry.Name + ": solicitado fechamento normal uma única vez. " +
                              "Confirme no app se houver trabalho para salvar; ele não será " +
                              "reaberto ao restaurar."
                            : entry.Name + ": fechamento não aceito; ação do usuário pode ser necessária.");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                failedActionCount++;
                WriteLog(entry.Name + ": Windows bloqueou o pedido de fechamento; " +
                    "feche manualmente se desejar.");
            }
            catch (InvalidOperationException)
            {
                failedActionCount++;
                WriteLog(entry.Name + ": processo indisponível para fechamento.");
            }
            catch (ArgumentException)
            {
                unchangedActionCount++;
                WriteLog(entry.Name + ": processo encerrou antes do pedido de fechamento.");
            }
        }

        /// <summary>
        /// A request counts as closed when the process can no longer be verified: it exited or its
        /// PID now has a different start time. Errors keep the request open for the next poll.
        /// </summary>
        private void UpdateCloseRequests()
        {
            foreach (CloseRequest request in closeRequests)
            {
                if (request.Complete)
                    continue;
                try
                {
                    using (VerifiedProcess current = OpenVerified(request.Entry, false))
                    {
                        if (current == null)
                        {
                            request.Complete = true;
                            closedProcessCount++;
                            WriteLog(request.Entry.Name + " (PID " + request.Entry.Id +
                                "): encerramento confirmado após o pedido de fechamento.");
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Switches to the high-performance scheme only on confirmed mains power, when that scheme
        /// exists and is not already active, and when the current scheme is known so that it can be
        /// restored.
        /// </summary>
        private void ApplyPower()
        {
            if (!NativeMethods.IsOnAcPower())
            {
                unchangedActionCount++;
                WriteLog("Plano de alto desempenho ignorado: requer alimentação pela tomada confirmada.");
                return;
            }
            if (!NativeMethods.HasHighPerformanceScheme())
            {
                unchangedActionCount++;
                WriteLog("Plano de alto desempenho não está disponível neste Windows; " +
                    "plano atual mantido.");
                return;
            }
            Guid? current = NativeMethods.ActivePowerScheme();
            if (!current.HasValue)
            {
                failedActionCount++;
                WriteLog("Windows não informou o plano de energia; nenhum ajuste aplicado.");
                return;
            }
            if (current.Value == NativeMethods.HighPerformanceScheme)
            {
                unchangedActionCount++;
                WriteLog("Plano de alto desempenho já ativo; nenhuma mudança de energia necessária.");
                return;
            }
            // The original scheme is journaled before switching, so a crash mid-switch can still
            // be undone.
            journal.Power = new PowerChange
            {
                Original = current.Value,
                Applied = NativeMethods.HighPerformanceScheme
            };
            SaveJournal(journal);
            // Mains power is checked again after the journal save; if it dropped in between, the
            // change is closed before any switch.
            if (!NativeMethods.IsOnAcPower())
            {
                journal.Power.Complete = true;
                SaveJournal(journal);
                unchangedActionCount++;
                return;
            }
            uint result = NativeMethods.SetPowerScheme(journal.Power.Applied);
            // A non-zero native result means the switch failed and the original scheme is still
            // active, so there is nothing to restore.
            if (result != 0)
            {
                journal.Power.Complete = true;
                SaveJournal(journal);
                failedActionCount++;
                WriteLog("Windows não permitiu alterar o plano de energia (" + result + ").");
                return;
            }
            Guid? confirmed = NativeMethods.ActivePowerScheme();
            journal.Power.Confirmed = confirmed.HasValue && confirmed.Value == journal.Power.Applied;
            if (journal.Power.Confirmed)
                WriteLog("Plano de alto desempenho confirmado durante a sessão na tomada.");
            else if (confirmed.HasValue)
            {
                journal.Power.Complete = true;
                SaveJournal(journal);
                unchangedActionCount++;
                WriteLog("Plano de energia solicitado não permaneceu aplicado; seleção externa preservada.");
            }
            else
            {
                // The read-back failed; the change stays open so Tick and Stop can still restore
                // the original.
                failedActionCount++;
                WriteLog("Plano de energia solicitado, mas o Windows não permitiu confirmar o " +
                    "resultado; restauração segue registrada.");
            }
        }

        private VerifiedProcess OpenVerified(ProcessEntry entry, bool requireEligible)
        {
            return OpenVerified(entry, requireEligible, userSid, sessionId, ownPath);
        }

        private static VerifiedProcess OpenVerified(
            ProcessEntry entry,
            bool requireEligible,
            string sid,
            int currentSession,
            string executablePath)
        {
            return OpenVerified(entry, requireEligible, sid, currentSession,
                executablePath, false);
        }

        /// <summary>
        /// Returns null when the entry lacks an identity or its process is gone; throws
        /// InvalidOperationException when the process left this session or account, runs a
        /// different executable, or is protected while eligibility is required. On success the
        /// returned wrapper owns the handle and the caller must dispose it; on any exception the
        /// handle is disposed here.
        /// </summary>
        private static VerifiedProcess OpenVerified(
            ProcessEntry entry,
            bool requireEligible,
            string sid,
            int currentSession,
            string executablePath,
            bool restoringLegacyOverlay)
        {
            if (entry == null || entry.Id <= 0 || entry.StartTicks <= 0)
                return null;
            NativeMethods.QueryHandle query = null;
            try
            {
                try
                {
                    query = NativeMethods.OpenQuery(entry.Id);
                }
                catch (System.ComponentModel.Win32Exception error)
                {
                    // These two native error codes are treated as the process having gone; any
                    // other open failure propagates to the caller.
                    if (error.NativeErrorCode == 87 || error.NativeErrorCode == 1168)
                        return null;
                    throw;
                }
                // Comparing start times detects PID reuse: a new process with the same ID has a
                // different start time and is treated as gone rather than acted on.
                if (NativeMethods.ProcessStartTicks(query) != entry.StartTicks ||
                    NativeMethods.ProcessHasExited(query))
                {
                    query.Dispose();
                    return null;
                }
                if (NativeMethods.ProcessSessionId(entry.Id) != currentSession ||
                    !NativeMethods.IsOwnedByCurrentUser(query, sid))
                {
                    throw new InvalidOperationException("Processo fora da sessão/conta atual.");
                }
                string path = NativeMethods.ProcessPath(query);
                // An entry with no stored path can never be verified, so such entries cannot be
                // changed or restored.
                if (String.IsNullOrEmpty(entry.Path) ||
                    !String.Equals(path, entry.Path, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Identidade do executável mudou.");
                }
                string name = Path.GetFileNameWithoutExtension(path);
                if (requireEligible)
                {
                    // With the flag set, the protection test used on restore is
                    // IsProtectedForRestore instead of IsProtectedExecutable.
                    bool protectedNow = restoringLegacyOverlay
                        ? NativeMethods.IsProtectedForRestore(entry.Id, name, path,
                            executablePath)
                        : NativeMethods.IsProtectedExecutable(entry.Id, name, path, executablePath);
                    if (protectedNow)
                        throw new InvalidOperationException("Processo protegido.");
                }
                return new VerifiedProcess(entry.Id, query);
            }
            catch
            {
                if (query != null)
                    query.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Puts back each pending priority that still equals the value the engine applied; a gone
        /// process is closed, an externally changed value is kept, and any exception leaves the
        /// entry pending. It does not save; callers save the journal afterwards.
        /// </summary>
        private static void RestoreJournal(
            Journal state,
            string sid,
            int currentSession,
            string executablePath,
            Action<string> log)
        {
            foreach (PriorityChange change in state.Priorities)
            {
                if (change.Complete)
                    continue;
                try
                {
                    using (VerifiedProcess current = OpenVerified(
                        change.Entry, true, sid, currentSession, executablePath, true))
                    {
                        if (current == null)
                        {
                            change.Complete = true;
                            continue;
                        }
                        if (current.Priority == change.Applied)
                        {
                            current.Priority = change.Original;
                            log(change.Entry.Name + ": prioridade restaurada para " +
                                change.Original + ".");
                        }
                        else
                        {
                            log(change.Entry.Name + ": prioridade externa preservada na restauração.");
                        }
                        change.Complete = true;
                    }
                }
                catch (Exception error)
                {
                    log(change.Entry.Name + ": restauração ainda pendente (" +
                        error.Message + ").");
                }
            }
            if (state.Power != null && !state.Power.Complete)
                RestorePower(state.Power, log);
        }

        /// <summary>
        /// Returns true when the change was closed (restored, or an external scheme found) and
        /// false when it is still pending, which tells Tick whether the journal needs saving.
        /// </summary>
        private static bool RestorePower(PowerChange change, Action<string> log)
        {
            Guid? current = NativeMethods.ActivePowerScheme();
            if (!current.HasValue)
            {
                log("Não foi possível consultar o plano de energia para restauração.");
                return false;
            }
            if (current.Value != change.Applied)
            {
                change.Complete = true;
                log("Plano de energia externo preservado.");
                return true;
            }
            uint result = NativeMethods.SetPowerScheme(change.Original);
            if (result != 0)
            {
                log("Restauração de energia pendente (Windows " + result + ").");
                return false;
            }
            change.Complete = true;
            log("Plano de energia anterior restaurado.");
            return true;
        }

        /// <summary>
        /// The open stream itself is the lock: FileShare.None makes any second open fail until the
        /// holder disposes it. IO and permission errors both read as held.
        /// </summary>
        private static FileStream TryLock(string root)
        {
            try
            {
                return new FileStream(
                    Path.Combine(root, "engine.lock"),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None
                );
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void ReleaseLock()
        {
            if (sessionLock != null)
            {
                sessionLock.Dispose();
                sessionLock = null;
            }
        }

        /// <summary>
        /// Runs only while engine.lock is held. Each session folder that is not a reparse point and
        /// still has restore.xml is loaded, checked for the current account, restored, saved and
        /// renamed when resolved; a journal that fails to parse or restore is logged and left in
        /// place for the next attempt.
        /// </summary>
        private static void RecoverUnderLock(
            string root,
            string sid,
            int currentSession,
            string executablePath,
            Action<string> log)
        {
            string sessions = Path.Combine(root, "sessions");
            if (!Directory.Exists(sessions))
                return;
            foreach (string directory in Directory.GetDirectories(sessions))
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    continue;
                string file = Path.Combine(directory, "restore.xml");
                if (!File.Exists(file))
                    continue;
                try
                {
                    Journal state = ReadJournal(file);
                    if (state.OwnerSid != sid)
                    {
                        log("Journal de outra conta ignorado.");
                        continue;
                    }
                    RestoreJournal(state, sid, currentSession, executablePath, log);
                    SaveJournal(state);
                    if (!HasPending(state))
                        CompleteJournal(state);
                }
                catch (Exception error)
                {
                    log("Journal de restauração preservado para revisão: " +
                        Path.GetFileName(directory) + " (" + error.Message + ").");
                }
            }
        }

        /// <summary>
        /// A journal is pending while any priority entry or the power entry is not complete; an
        /// empty journal is not pending.
        /// </summary>
        private static bool HasPending(Journal state)
        {
            foreach (PriorityChange change in state.Priorities)
                if (!change.Complete)
                    return true;
            return state.Power != null && !state.Power.Complete;
        }

        /// <summary>
        /// The existing restored.xml is removed first because File.Move fails when the destination
        /// exists; once renamed, the folder is no longer counted by HasPendingRestoration or read
        /// by recovery.
        /// </summary>
        private static void CompleteJournal(Journal state)
        {
            string completedFile = Path.Combine(
                Path.GetDirectoryName(state.FileName),
                "restored.xml"
            );
            if (File.Exists(completedFile))
                File.Delete(completedFile);
            File.Move(state.FileName, completedFile);
        }

        /// <summary>
        /// Writes the whole journal to a .new file with write-through and a disk flush, then swaps
        /// it in, so restore.xml holds either the old or the new complete content. File.Replace
        /// needs an existing target, so the first save moves instead. Confirmed flags are not
        /// written and come back false on reload.
        /// </summary>
        private static void SaveJournal(Journal state)
        {
            string temp = state.FileName + ".new";
            using (FileStream stream = new FileStream(
                temp,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = true,
                    CloseOutput = false
                };
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    // ReadJournal accepts exactly this layout: root ElveLiaRestore with version 1
                    // and owner, then Priority elements and at most one Power element.
                    writer.WriteStartElement("ElveLiaRestore");
                    writer.WriteAttributeString("version", "1");
                    writer.WriteAttributeString("owner", state.OwnerSid);
                    foreach (PriorityChange item in state.Priorities)
                    {
                        writer.WriteStartElement("Priority");
                        WriteAttribute(writer, "pid", item.Entry.Id);
                        WriteAttribute(writer, "start", item.Entry.StartTicks);
                        writer.WriteAttributeString("name", item.Entry.Name);
                        writer.WriteAttributeString("path", item.Entry.Path);
                        // Priority classes are stored as their integer enum values and cast back
                        // on read.
                        WriteAttribute(writer, "original", (int)item.Original);
                        WriteAttribute(writer, "applied", (int)item.Applied);
                        writer.WriteAttributeString("complete", item.Complete ? "true" : "false");
                        writer.WriteEndElement();
                    }
                    if (state.Power != null)
                    {
                        writer.WriteStartElement("Power");
                        writer.WriteAttributeString(
                            "original",
                            state.Power.Original.ToString("D")
                        );
                        writer.WriteAttributeString(
                            "applied",
                            state.Power.Applied.ToString("D")
                        );
                        writer.WriteAttributeString(
                            "complete",
                            state.Power.Complete ? "true" : "false"
                        );
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.Flush();
                }
                stream.Flush(true);
            }
            if (File.Exists(state.FileName))
                File.Replace(temp, state.FileName, null);
            else
                File.Move(temp, state.FileName);
        }

        private static void WriteAttribute(XmlWriter writer, string name, long value)
        {
            writer.WriteAttributeString(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Parses a journal defensively: files over 1 MiB are rejected, DTDs and external
        /// resolution are disabled, and the root name, version, entry count and values are checked.
        /// Any bad number, GUID or boolean throws, and RecoverUnderLock catches this and leaves the
        /// file in place.
        /// </summary>
        private static Journal ReadJournal(string file)
        {
            if (new FileInfo(file).Length > 1024 * 1024)
                throw new InvalidDataException("Journal excede o tamanho esperado.");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (XmlReader reader = XmlReader.Create(file, settings))
                doc.Load(reader);
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "ElveLiaRestore" ||
                root.GetAttribute("version") != "1")
            {
                throw new InvalidDataException("Formato de journal não reconhecido.");
            }
            Journal state = new Journal { FileName = file, OwnerSid = root.GetAttribute("owner") };
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement item = node as XmlElement;
                if (item == null)
                    continue;
                if (item.Name == "Priority")
                {
                    // The check runs before adding, so the 1025th Priority element throws.
                    if (state.Priorities.Count >= 1024)
                        throw new InvalidDataException("Journal contém processos em excesso.");
                    ProcessPriorityClass original = (ProcessPriorityClass)int.Parse(
                        item.GetAttribute("original"), CultureInfo.InvariantCulture);
                    ProcessPriorityClass applied = (ProcessPriorityClass)int.Parse(
                        item.GetAttribute("applied"), CultureInfo.InvariantCulture);
                    // The original must be a defined priority class, and applied must be
                    // AboveNormal or BelowNormal, the only two values Start ever applies.
                    if (!Enum.IsDefined(typeof(ProcessPriorityClass), original) ||
                        (applied != ProcessPriorityClass.AboveNormal &&
                         applied != ProcessPriorityClass.BelowNormal))
                    {
                        throw new InvalidDataException("Prioridade inválida no journal.");
                    }
                    state.Priorities.Add(new PriorityChange
                    {
                        Entry = new ProcessEntry
                        {
                            Id = int.Parse(item.GetAttribute("pid"),
                                CultureInfo.InvariantCulture),
                            StartTicks = long.Parse(item.GetAttribute("start"),
                                CultureInfo.InvariantCulture),
                            Name = item.GetAttribute("name"),
                            Path = item.GetAttribute("path")
                        },
                        Original = original,
                        Applied = applied,
                        Complete = bool.Parse(item.GetAttribute("complete"))
                    });
                }
                else if (item.Name == "Power")
                {
                    if (state.Power != null)
                        throw new InvalidDataException("Plano de energia duplicado no journal.");
                    Guid original = new Guid(item.GetAttribute("original"));
                    Guid applied = new Guid(item.GetAttribute("applied"));
                    // The applied scheme must be the high-performance scheme, the only one
                    // ApplyPower switches to.
                    if (original == Guid.Empty || applied != NativeMethods.HighPerformanceScheme)
                        throw new InvalidDataException("Plano de energia inválido no journal.");
                    state.Power = new PowerChange
                    {
                        Original = original,
                        Applied = applied,
                        Complete = bool.Parse(item.GetAttribute("complete"))
                    };
                }
                else
                {
                    throw new InvalidDataException("Entrada desconhecida no journal.");
                }
            }
            return state;
        }

        /// <summary>
        /// Returns CPU use since the last reading for the same PID and start time, as a share of
        /// all logical processors. Example: 0.5 s more CPU time over 1 s of wall time on 4
        /// processors gives 0.5 × 100 / 1 / 4 = 12.5%. The first reading returns 0, and the guard
        /// on the timestamp avoids dividing by a zero interval.
        /// </summary>
        private double ReadProcessCpu(int processId, long startTicks, double total)
        {
            string key = processId.ToString(CultureInfo.InvariantCulture) + ":" +
                startTicks.ToString(CultureInfo.InvariantCulture);
            long now = Stopwatch.GetTimestamp();
            CpuReading previous;
            double value = 0;
            if (cpuReadings.TryGetValue(key, out previous) && now > previous.Timestamp)
            {
                double seconds = (now - previous.Timestamp) / (double)Stopwatch.Frequency;
                value = Clamp((total - previous.TotalSeconds) * 100.0 / seconds / Environment.ProcessorCount);
            }
            cpuReadings[key] = new CpuReading { Timestamp = now, TotalSeconds = total };
            return value;
        }

        /// <summary>
        /// Limits a percentage to the range 0 to 100, e.g. counter jitter producing 103 becomes
        /// 100.
        /// </summary>
        private static double Clamp(double value)
        {
            return Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// Gives priority classes an order by strength, because the enum's numeric values do not
        /// follow priority order; unknown values rank as Normal.
        /// </summary>
        private static int PriorityRank(ProcessPriorityClass priority)
        {
            switch (priority)
            {
                case ProcessPriorityClass.Idle:
                    return 0;
                case ProcessPriorityClass.BelowNormal:
                    return 1;
                case ProcessPriorityClass.Normal:
                    return 2;
                case ProcessPriorityClass.AboveNormal:
                    return 3;
                case ProcessPriorityClass.High:
                    return 4;
                case ProcessPriorityClass.RealTime:
                    return 5;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Field-by-field copy; the strings are shared, which is harmless because strings are
        /// immutable.
        /// </summary>
        private static ProcessEntry Clone(ProcessEntry entry)
        {
            return entry == null ? null : new ProcessEntry
            {
                Id = entry.Id,
                StartTicks = entry.StartTicks,
                Name = entry.Name,
                Title = entry.Title,
                Path = entry.Path,
                MemoryMb = entry.MemoryMb,
                CpuPercent = entry.CpuPercent,
                IsProtected = entry.IsProtected
            };
        }

        private void EnsureNotDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException("BoostEngine");
        }

        /// <summary>
        /// Prefixes a local HH:mm:ss timestamp, appends the line to session.log when the session
        /// folder exists, and then raises Log; failures on either path are swallowed so that
        /// logging never interrupts a change or a restore.
        /// </summary>
        private void WriteLog(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message;
            try
            {
                if (Directory.Exists(sessionDirectory))
                {
                    File.AppendAllText(
                        Path.Combine(sessionDirectory, "session.log"),
                        line + Environment.NewLine,
                        Encoding.UTF8
                    );
                }
            }
            catch { }
            // The delegate is copied first so an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            Action<string> callback = Log;
            if (callback != null)
            {
                try { callback(line); }
                catch { }
            }
        }

        /// <summary>
        /// Wrapper returned by OpenVerified that owns the verified query handle. Memory, CPU and
        /// priority reads go through that handle, while the priority setter goes by process ID.
        /// </summary>
        private sealed class VerifiedProcess : IDisposable
        {
            private readonly int processId;
            private readonly NativeMethods.QueryHandle query;

            public VerifiedProcess(int id, NativeMethods.QueryHandle handle)
            {
                processId = id;
                query = handle;
            }

            public double MemoryMb
            {
                get { return NativeMethods.ProcessMemoryMb(query); }
            }

            public double CpuSeconds
            {
                get { return NativeMethods.ProcessCpuSeconds(query); }
            }

            public ProcessPriorityClass Priority
            {
                get { return NativeMethods.ReadPriority(query); }
                set { NativeMethods.WritePriority(processId, value); }
            }

            public void Dispose()
            {
                query.Dispose();
            }
        }

        /// <summary>
        /// FileName is the full path of the journal's restore.xml; OwnerSid must match the current
        /// account before recovery touches the entries.
        /// </summary>
        private sealed class Journal
        {
            public string FileName;
            public string OwnerSid;
            public readonly List<PriorityChange> Priorities = new List<PriorityChange>();
            public PowerChange Power;
        }

        /// <summary>
        /// Complete means the engine no longer owns the change: restored, handed back, the process
        /// gone, or the write failed. Confirmed is in-memory only and set when the applied value is
        /// read back.
        /// </summary>
        private sealed class PriorityChange
        {
            public ProcessEntry Entry;
            public ProcessPriorityClass Original;
            public ProcessPriorityClass Applied;
            public bool Complete;
            public bool Confirmed;
        }

        /// <summary>
        /// Same flag meanings as PriorityChange, for the single power scheme switch of a session.
        /// </summary>
        private sealed class PowerChange
        {
            public Guid Original;
            public Guid Applied;
            public bool Complete;
            public bool Confirmed;
        }

        /// <summary>
        /// Last Stopwatch timestamp and cumulative CPU seconds of one process, the baseline for its
        /// next ReadProcessCpu call.
        /// </summary>
        private sealed class CpuReading
        {
            public long Timestamp;
            public double TotalSeconds;
        }

        /// <summary>
        /// Complete is set once the asked process is no longer found, so ClosedProcessCount counts
        /// each process at most once.
        /// </summary>
        private sealed class CloseRequest
        {
            public ProcessEntry Entry;
            public bool Complete;
        }
    }
}
