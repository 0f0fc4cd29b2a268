/*
 * Entry point that chooses a start mode from the command-line arguments. With "--apply-update" it
 * runs only the update helper and returns its result as the exit code. With "--guardian" it waits
 * for a given process to exit and then calls BoostEngine.RecoverPending. Otherwise it refuses to
 * start while an update is in progress (screenshot modes excepted), holds a per-user named mutex
 * so only one instance runs, launches a hidden guardian copy of itself and runs the WPF
 * application. Screenshot modes render a MainWindow preview, save it to the path in args[1] ten
 * seconds after the first render, and close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ElveLia
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Chamada interna do updater (modo helper, não abre UI)
            if (args.Length == 2 && args[0] == "--apply-update")
            {
                // The helper's return value becomes the process exit code; no mutex or window is
                // created in this mode.
                Environment.ExitCode = UpdateInstaller.RunHelper(args[1]);
                return;
            }

            // Guardião: espera o processo do elveLia terminar e então recupera o estado pendente.
            if (args.Length == 3 && args[0] == "--guardian")
            {
                using (Mutex guardianMutex = new Mutex(
                    false,
                    "Local\\ElveLia-Guardian-" + Environment.UserName))
                {
                    try
                    {
                        // args[1] is the watched process id and args[2] its UTC start time in
                        // ticks, as sent by the normal start below. A parse error falls to the
                        // general catch, which ends the guardian without recovery.
                        int ppid = int.Parse(args[1]);
                        long expected = long.Parse(args[2]);
                        // If that process has already exited, GetProcessById throws
                        // ArgumentException, which is caught so that recovery still runs.
                        Process watched = Process.GetProcessById(ppid);
                        using (watched)
                        {
                            // Comparing start ticks catches a reused process id: if the id now
                            // belongs to another process, the guardian returns without recovering.
                            if (watched.StartTime.ToUniversalTime().Ticks != expected) return;
                            watched.WaitForExit();
                        }
                    }
                    catch (ArgumentException) { /* já encerrou */ }
                    catch { return; }

                    // Errors during recovery are swallowed, since the guardian has no UI.
                    try { BoostEngine.RecoverPending(); } catch { }
                }
                return;
            }

            // Screenshot modes need exactly two arguments, the mode flag and the output image
            // path.
            bool screenshotStart = args.Length == 2 && (
                args[0] == "--screenshot" ||
                args[0] == "--screenshot-background" ||
                args[0] == "--screenshot-updates");
            if (!screenshotStart && UpdateInstaller.IsUpdateInProgress())
            {
                MessageBox.Show(
                    "A atualização do elveLia está em andamento. O aplicativo será aberto quando terminar.",
                    "elveLia");
                return;
            }

            // Each screenshot run gets a fresh GUID name, so it never collides with a running
            // instance or another preview. Normal runs share one name per user within the session.
            string instanceName = screenshotStart
                ? "Local\\ElveLia-Preview-" + Guid.NewGuid().ToString("N")
                : "Local\\ElveLia-0.1-" + Environment.UserName;

            bool created;
            using (Mutex singleInstance = new Mutex(true, instanceName, out created))
            {
                // created is false when another process already owns the name, so a second normal
                // start shows a message and exits.
                if (!created)
                {
                    MessageBox.Show("O elveLia já está aberto. Procure o ícone na bandeja do Windows.",
                        "elveLia");
                    return;
                }

                try
                {
                    // Pending state is recovered before the guardian starts. The guardian receives
                    // this process's id and start ticks so it can recover again once this process
                    // ends.
                    if (!screenshotStart)
                    {
                        // Guardião armado antes do updater assumir a tarefa.
                        BoostEngine.RecoverPending();
                        using (Process self = Process.GetCurrentProcess())
                        {
                            ProcessStartInfo guardian = new ProcessStartInfo(
                                Assembly.GetExecutingAssembly().Location,
                                "--guardian " + self.Id + " " +
                                self.StartTime.ToUniversalTime().Ticks);
                            guardian.UseShellExecute = false;
                            guardian.CreateNoWindow = true;
                            guardian.WindowStyle = ProcessWindowStyle.Hidden;
                            // The handle is disposed at once, and the child keeps running on its
                            // own.
                            using (Process g = Process.Start(guardian)) { }
                        }
                    }

                    // OnExplicitShutdown keeps the app alive while no main window exists yet, such
                    // as while the update startup window runs. It is switched to OnMainWindowClose
                    // once a main window is in place.
                    Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    app.DispatcherUnhandledException += (_, e) =>
                    {
                        try
                        {
                            File.AppendAllText(
                                Path.Combine(Path.GetTempPath(), "elveLia-error.log"),
                                DateTime.UtcNow + " " + e.Exception + Environment.NewLine);
                        }
                        catch { }
                    };

                    if (screenshotStart)
                    {
                        MainWindow shot = new MainWindow(true);
                        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                        // The preview action and the save wait for the first render.
                        shot.ContentRendered += (_, __) =>
                        {
                            if (args[0] == "--screenshot-background")
                            {
                                shot.ShowBackgroundPreview();
                            }
                            if (args[0] == "--screenshot-updates")
                            {
                                shot.ShowUpdatesPreview();
                            }

                            DispatcherTimer timer = new DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(10)
                            };
                            timer.Tick += (___, ____) =>
                            {
                                // Stopping the timer first makes the save run once. Closing the
                                // window ends the app because ShutdownMode is OnMainWindowClose.
                                timer.Stop();
                                shot.SavePreview(Path.GetFullPath(args[1]));
                                shot.Close();
                            };
                            timer.Start();
                        };
                        app.Run(shot);
                    }
                    else
                    {
                        // The UpdateClient is disposed only after app.Run returns, so it stays
                        // usable by the startup window and the MainWindow that receive it.
                        using (UpdateClient updater = new UpdateClient())
                        {
                            app.Startup += async (_, __) =>
                            {
                                // A failure recorded by an earlier update attempt skips the
                                // startup update window, and the message is shown in the main
                                // window instead.
                                string failure = UpdateInstaller.ConsumeFailure();
                                try
                                {
                                    if (failure == null && updater.IsInstalled)
                                    {
                                        var startup = new UpdateStartupWindow(updater);
                                        // If RunAsync returns true, the app shuts down without
                                        // showing the main window. Otherwise its FailureMessage,
                                        // if any, is reported there.
                                        if (await startup.RunAsync()) { app.Shutdown(); return; }
                                        failure = startup.FailureMessage;
                                    }
                                    MainWindow normal = new MainWindow(false, updater);
                                    app.MainWindow = normal;
                                    app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                                    if (!string.IsNullOrEmpty(failure))
                                    {
                                        normal.ReportStartupUpdateFailure(failure);
                                    }
                                    normal.Show();
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Não foi possível abrir o elveLia: " + ex.Message,
                                        "elveLia", MessageBoxButton.OK, MessageBoxImage.Error);
                                    // Exit code 1 marks a failed start.
                                    app.Shutdown(1);
                                }
                            };
                            app.Run();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers errors thrown before or around app.Run, such as failing to start the
                    // guardian. The using block still releases the instance mutex.
                    MessageBox.Show("Não foi possível abrir o elveLia: " + ex.Message,
                        "elveLia", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
