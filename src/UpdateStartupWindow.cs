/*
 * A startup window that checks for an update, downloads it and hands it to the installer, while
 * showing each state the update client reports. RunAsync drives the steps and returns true only
 * once the installer has been launched. A shared token source and the closeStarted flag link
 * RunAsync, the cancel button and window closing. Together they make a user's close or cancel stop
 * the running step without counting as a failure.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ElveLia
{
    internal sealed class UpdateStartupWindow : Window
    {
        private readonly UpdateClient updater;
        /// <summary>
        /// One token source serves the button, OnClosing and every awaited update step, and
        /// RunAsync disposes it when it finishes.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly TextBlock titleText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        private readonly TextBlock messageText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        private readonly ProgressBar progress = new ProgressBar
        {
            Height = 14,
            Maximum = 100,
            Margin = new Thickness(0, 0, 0, 4)
        };
        private readonly TextBlock transferText = new TextBlock();
        /// <summary>
        /// Set just before RunAsync closes the window itself, so OnClosing can tell that close
        /// apart from one by the user and does not cancel.
        /// </summary>
        private bool closeStarted;

        public UpdateStartupWindow(UpdateClient updater)
        {
            if (updater == null)
                throw new ArgumentNullException("updater");
            this.updater = updater;
            Title = "elveLia";
            Width = 440;
            Height = 230;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Button cancel = new Button
            {
                Content = "Cancelar",
                MinWidth = 90,
                Padding = new Thickness(12, 4, 12, 4),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The button is disabled so the request is made only once; the awaited step then ends
            // on the cancelled token.
            cancel.Click += delegate
            {
                cancel.IsEnabled = false;
                cancellation.Cancel();
            };
            DockPanel panel = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(cancel, Dock.Bottom);
            panel.Children.Add(cancel);
            StackPanel texts = new StackPanel();
            texts.Children.Add(titleText);
            texts.Children.Add(messageText);
            texts.Children.Add(progress);
            texts.Children.Add(transferText);
            panel.Children.Add(texts);
            Content = panel;
        }

        /// <summary>
        /// Stays null when no update is found, when the user cancels, or when the check itself
        /// fails.
        /// </summary>
        public string FailureMessage { get; private set; }

        public async Task<bool> RunAsync()
        {
            bool found = false;
            // Subscribed before the window is shown so states raised during the check reach the
            // screen; unsubscribed in finally.
            updater.StateChanged += OnStateChanged;
            try
            {
                ShowState(updater.State);
                Show();
                UpdateState state = await updater.CheckAsync(cancellation.Token);
                if (state.Status != "available")
                    return false;
                found = true;
                state = await updater.DownloadAsync(cancellation.Token);
                // A cancelled download also ends here, but only a download that was not cancelled
                // leaves a message for the caller.
                if (state.Status != "downloaded")
                {
                    if (!cancellation.IsCancellationRequested)
                        FailureMessage = state.Message;
                    return false;
                }
                await UpdateInstaller.LaunchAsync(updater, cancellation.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception error)
            {
                // An exception during the check, before an update was found, ends quietly with no
                // message.
                if (found && !cancellation.IsCancellationRequested)
                    FailureMessage = error.Message;
                return false;
            }
            finally
            {
                updater.StateChanged -= OnStateChanged;
                // If the user already closed the window, OnClosing has set the flag, so Close is
                // not called a second time.
                if (!closeStarted)
                {
                    closeStarted = true;
                    Close();
                }
                cancellation.Dispose();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!closeStarted)
            {
                // Fechada pelo usuário: a verificação ou o download em curso é cancelado.
                closeStarted = true;
                cancellation.Cancel();
            }
        }

        private void OnStateChanged(UpdateState state)
        {
            // State changes may arrive off the UI thread, so the display update is queued on the
            // window's dispatcher without blocking the caller.
            Dispatcher.BeginInvoke(new Action(() => ShowState(state)));
        }

        private void ShowState(UpdateState state)
        {
            titleText.Text = UpdatePresentation.Title(state.Status, state.AvailableVersion);
            messageText.Text = state.Message;
            // The bar and transfer text are visible only while downloading, though their values
            // are refreshed for every state.
            Visibility downloading = state.Status == "downloading" ? Visibility.Visible : Visibility.Collapsed;
            progress.Visibility = downloading;
            progress.Value = state.ProgressPercent;
            transferText.Visibility = downloading;
            transferText.Text = UpdatePresentation.Transfer(state);
        }
    }
}
