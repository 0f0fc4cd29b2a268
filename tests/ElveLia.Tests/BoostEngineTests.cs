/*
 * Runs BoostEngine against real /bin/sleep children and the process-wide power plan. A session
 * must raise the game, lower the chosen background processes and switch to the high-performance
 * plan, and then Stop, a Tick after the game exits, or RecoverPending must put everything back.
 * Each test calls GetProcesses before Start, because Start takes entries from that list. The tests
 * inspect restore.xml, restored.xml and session.log in the session folder. Dispose kills the
 * children, reapplies the plan read at construction and deletes the data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ElveLia.Tests
{
    // Uma só classe: o plano de energia do stand-in é estado do processo inteiro.
    public sealed class BoostEngineTests : IDisposable
    {
        private static readonly Guid Balanced = new Guid("381b4222-f694-41f0-9685-ff5bb260df2e");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own unused data folder.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "elvelia-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> children = new List<Process>();
        /// <summary>
        /// Read before any test changes the plan, so Dispose can reapply it even after a failed
        /// assertion. .Value throws if no active scheme is reported.
        /// </summary>
        private readonly Guid plan = NativeMethods.ActivePowerScheme().Value;

        public void Dispose()
        {
            foreach (Process child in children)
            {
                // Kill throws InvalidOperationException for a child that has already exited, such
                // as the game killed in the Tick test, and ignoring it lets cleanup continue.
                try { child.Kill(); child.WaitForExit(); } catch (InvalidOperationException) { }
                child.Dispose();
            }
            NativeMethods.SetPowerScheme(plan);
            if (Directory.Exists(data))
                Directory.Delete(data, true);
        }

        [Fact]
        public void SessionAdjustsGameBackgroundAndPlanThenStopRestoresThem()
        {
            Process game = Child(), background = Child();
            List<string> logged = new List<string>();
            using (BoostEngine engine = new BoostEngine(data))
            {
                engine.Log += logged.Add;
                List<ProcessEntry> list = engine.GetProcesses();
                Assert.False(Entry(list, background).IsProtected);
                engine.Start(Entry(list, game), new BoostOptions
                {
                    PrioritizeGame = true,
                    ReduceBackground = true,
                    PerformancePower = true,
                    BackgroundIds = new List<int> { background.Id }
                });
                Assert.Equal(ProcessPriorityClass.AboveNormal, Priority(game.Id));
                Assert.Equal(ProcessPriorityClass.BelowNormal, Priority(background.Id));
                Assert.Equal(NativeMethods.HighPerformanceScheme, NativeMethods.ActivePowerScheme());
                string session = engine.SessionDirectory;
                // restore.xml is on disk while the session is active. The recovery test shows that
                // this journal is what RecoverPending replays.
                Assert.True(File.Exists(Path.Combine(session, "restore.xml")));

                engine.Stop();
                Assert.Equal(ProcessPriorityClass.Normal, Priority(game.Id));
                Assert.Equal(ProcessPriorityClass.Normal, Priority(background.Id));
                // Stop restores the plan that was active before Start, which this test expects to
                // be Balanced.
                Assert.Equal(Balanced, NativeMethods.ActivePowerScheme());
                Assert.False(File.Exists(Path.Combine(session, "restore.xml")));
                Assert.True(File.Exists(Path.Combine(session, "restored.xml")));
                string log = File.ReadAllText(Path.Combine(session, "session.log"));
                // Each line raised through Log must match session.log line for line and in order.
                Assert.Equal(logged, log.TrimEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                Assert.Contains("prioridade confirmada Normal → AboveNormal", log);
                Assert.Contains("prioridade confirmada Normal → BelowNormal", log);
                Assert.Contains("Plano de alto desempenho confirmado", log);
                Assert.Contains("Plano de energia anterior restaurado", log);
                Assert.Contains("Ajustes restaurados", log);
            }
        }

        [Fact]
        public void StaleAndProtectedSelectionsAreLeftUnchanged()
        {
            Process game = Child();
            int own = Process.GetCurrentProcess().Id;
            ProcessPriorityClass ownBefore = Priority(own);
            using (BoostEngine engine = new BoostEngine(data))
            {
                List<ProcessEntry> list = engine.GetProcesses();
                // late starts after GetProcesses, and own is protected. Both requested ids are
                // skipped and counted, which gives an UnchangedActionCount of 2, and neither
                // priority changes.
                Process late = Child(); // não estava na última lista
                Assert.True(list.Single(p => p.Id == own).IsProtected);
                engine.Start(Entry(list, game), new BoostOptions
                {
                    ReduceBackground = true,
                    BackgroundIds = new List<int> { late.Id, own }
                });
                Assert.Equal(2, engine.UnchangedActionCount);
                Assert.Equal(ProcessPriorityClass.Normal, Priority(late.Id));
                Assert.Equal(ownBefore, Priority(own));
            }
        }

        [Fact]
        public void TickEndsSessionAndRestoresWhenGameExits()
        {
            Process game = Child(), background = Child();
            using (BoostEngine engine = new BoostEngine(data))
            {
                List<ProcessEntry> list = engine.GetProcesses();
                engine.Start(Entry(list, game), new BoostOptions
                {
                    ReduceBackground = true,
                    BackgroundIds = new List<int> { background.Id }
                });
                // A Tick while the game runs keeps the session. The Tick after the game exits ends
                // the session and restores the background priority without any Stop call.
                engine.Tick();
                Assert.True(engine.IsActive);
                game.Kill();
                game.WaitForExit();

                engine.Tick();
                Assert.False(engine.IsActive);
                Assert.Equal(ProcessPriorityClass.Normal, Priority(background.Id));
                Assert.True(File.Exists(Path.Combine(engine.SessionDirectory, "restored.xml")));
            }
        }

        [Fact]
        public void PriorityChangedFromOutsideIsKeptOnStop()
        {
            Process game = Child(), background = Child();
            using (BoostEngine engine = new BoostEngine(data))
            {
                List<ProcessEntry> list = engine.GetProcesses();
                engine.Start(Entry(list, game), new BoostOptions
                {
                    ReduceBackground = true,
                    BackgroundIds = new List<int> { background.Id }
                });
                // A separate handle sets Idle. Stop then finds a priority other than the one it
                // applied and leaves it in place instead of writing Normal.
                using (Process outside = Process.GetProcessById(background.Id))
                    outside.PriorityClass = ProcessPriorityClass.Idle;

                engine.Stop();
                Assert.Equal(ProcessPriorityClass.Idle, Priority(background.Id));
                Assert.Contains("prioridade externa preservada",
                    File.ReadAllText(Path.Combine(engine.SessionDirectory, "session.log")));
            }
        }

        [Fact]
        public void RecoverPendingRestoresJournalOfSessionThatNeverStopped()
        {
            Process background = Child();
            // Puts the process and the plan into the boosted state that the journal below
            // describes, as if a session had ended without Stop.
            using (Process lowered = Process.GetProcessById(background.Id))
                lowered.PriorityClass = ProcessPriorityClass.BelowNormal;
            NativeMethods.SetPowerScheme(NativeMethods.HighPerformanceScheme);
            string session = Path.Combine(data, "sessions", "20240101T000000-abandoned");
            Directory.CreateDirectory(session);
            // The journal gives the pid, start ticks and path of the live process, read through a
            // query handle, and the current user's SID as owner. Both entries carry
            // complete="false".
            using (NativeMethods.QueryHandle query = NativeMethods.OpenQuery(background.Id))
            {
                File.WriteAllText(Path.Combine(session, "restore.xml"),
                    "<ElveLiaRestore version=\"1\" owner=\"" + NativeMethods.CurrentUserSid() + "\">" +
                    "<Priority pid=\"" + background.Id + "\" start=\"" + NativeMethods.ProcessStartTicks(query) +
                    "\" name=\"sleep\" path=\"" + NativeMethods.ProcessPath(query) +
                    "\" original=\"32\" applied=\"16384\" complete=\"false\" />" +
                    "<Power original=\"" + Balanced + "\" applied=\"" + NativeMethods.HighPerformanceScheme +
                    "\" complete=\"false\" /></ElveLiaRestore>");
            }
            Assert.True(BoostEngine.HasPendingRestoration(data));

            // RecoverPending is static and works from the data folder alone. Afterwards the
            // process is back at Normal, the plan at Balanced, and restored.xml replaces the
            // journal.
            BoostEngine.RecoverPending(data);
            Assert.False(BoostEngine.HasPendingRestoration(data));
            Assert.Equal(ProcessPriorityClass.Normal, Priority(background.Id));
            Assert.Equal(Balanced, NativeMethods.ActivePowerScheme());
            Assert.True(File.Exists(Path.Combine(session, "restored.xml")));
        }

        [Fact]
        public void SampleReportsMachineMemoryAndGameMemory()
        {
            Process game = Child();
            string total = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            // MemTotal is given in kB, so 16384000 kB becomes 16000 MB, and the engine's figure
            // must fall within 1 MB of it.
            double totalMb = long.Parse(total.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024.0;
            using (BoostEngine engine = new BoostEngine(data))
            {
                // Starting with default options is enough for Sample to report the game's memory
                // as above zero.
                engine.Start(Entry(engine.GetProcesses(), game), new BoostOptions());
                SystemSnapshot snapshot = engine.Sample();
                Assert.InRange(snapshot.MemoryTotalMb, totalMb - 1, totalMb + 1);
                Assert.True(snapshot.GameMemoryMb > 0);
            }
        }

        private Process Child()
        {
            // A 60-second sleep outlives any test, and Dispose kills it.
            Process child = Process.Start(new ProcessStartInfo("/bin/sleep", "60") { UseShellExecute = false });
            children.Add(child);
            // Mono faz fork e depois exec: até o exec, o filho ainda é o mono (outro executável).
            string comm = "/proc/" + child.Id + "/comm";
            // Polls up to 500 times at 10 ms, about 5 seconds, and returns even if comm never
            // reads sleep.
            for (int i = 0; i < 500 && File.ReadAllText(comm).Trim() != "sleep"; i++)
                System.Threading.Thread.Sleep(10);
            return child;
        }

        private static ProcessEntry Entry(List<ProcessEntry> list, Process process)
        {
            // Single throws if the pid is missing from the list or appears twice.
            return list.Single(p => p.Id == process.Id);
        }

        private static ProcessPriorityClass Priority(int pid)
        {
            using (Process process = Process.GetProcessById(pid))
                return process.PriorityClass;
        }
    }
}
