/*
 * Shows a small startup window that checks for a launcher update before the main window opens.
 * Once loaded, it runs Updater.Check off the UI thread. With no release it moves straight to
 * MainWindow through Continue. Otherwise it installs at once when the update is required or auto
 * updates are on, and offers an install button when neither holds. Install downloads with
 * progress, starts the installer and closes. The finished flag, set by closing, by Continue or by
 * a started install, ensures only one of these outcomes acts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FENDANIX
{
    internal class UpdateWindow : Window
    {
        readonly string[] args;
        readonly TextBlock status = Ui.T("Checking for launcher updates...", 13, Ui.Sub, false),
            heading = Ui.Headline("Checking for updates", 34, Ui.White);
        readonly ProgressBar progress = new ProgressBar { Height = 6, IsIndeterminate = true,
            Margin = new Thickness(0, 16, 0, 18), BorderThickness = new Thickness(0) };
        readonly Btn skip = new Btn("Continue without update", false), install = new Btn("Update and restart", true);
        UpdateRelease release;
        /// <summary>
        /// Read by the download's cancel callback on a worker thread as well as on the UI thread.
        /// </summary>
        volatile bool finished;

        public UpdateWindow(string[] args)
        {
            this.args = args;
            Title = "TB Hub";
            Width = 470;
            // SizeToContent sizes the height to the content, kept between 230 and 500.
            Height = 280; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.Height; MinHeight = 230; MaxHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Ui.Navy; Foreground = Ui.White; FontFamily = new FontFamily("Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
            progress.Foreground = Ui.Red; progress.Background = Ui.B("#2A2423");
            StackPanel panel = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
            StackPanel brand = new StackPanel { Orientation = Orientation.Horizontal };
            Image tb = new Image { Source = Ui.Res("ui-tb.png", 128), Width = 36, Stretch = Stretch.Uniform };
            brand.Children.Add(tb); TextBlock wordmark = Ui.T("TB Hub update", 12, Ui.Mut, false);
            wordmark.Margin = new Thickness(12, 0, 0, 0); wordmark.VerticalAlignment = VerticalAlignment.Center; brand.Children.Add(wordmark); panel.Children.Add(brand);
            heading.Margin = new Thickness(0, 14, 0, 0); panel.Children.Add(heading);
            status.Margin = new Thickness(0, 6, 0, 0); status.TextWrapping = TextWrapping.Wrap; panel.Children.Add(status);
            panel.Children.Add(progress);
            install.Visibility = Visibility.Collapsed; install.Margin = new Thickness(0, 0, 0, 8); install.Click = Install;
            skip.Look("soft");
            panel.Children.Add(install);
            panel.Children.Add(skip); var glows = new RadialGradientBrush();
            glows.Center = new Point(0, 0); glows.GradientOrigin = new Point(0, 0); glows.RadiusX = .8; glows.RadiusY = 1;
            glows.GradientStops.Add(new GradientStop(Color.FromArgb(71, 228, 34, 27), 0)); glows.GradientStops.Add(new GradientStop(Color.FromArgb(0, 228, 34, 27), .7));
            Grid root = new Grid { Background = glows }; root.Children.Add(panel); Content = root;
            // Closing the window marks it finished, so a check or download that completes later
            // neither opens MainWindow nor touches the controls.
            skip.Click = Continue; Closed += delegate { finished = true; };
            Loaded += async delegate
            {
                try
                {
                    release = await System.Threading.Tasks.Task.Run(delegate { return Updater.Check(); });
                    if (finished) return;
                    // No release means nothing to install, so the launcher opens directly.
                    if (release == null) { Continue(); return; }
                    status.Text = "Launcher " + release.Version + (release.Required ? " is required to play." : " is available.");
                    heading.Text = (release.Required ? "Update required" : "Update available").ToUpperInvariant();
                    if (release.Required) skip.Text = "Continue without playing";
                    // autoUpdates defaults to "1", so an optional update installs by itself unless
                    // that setting holds another value.
                    if (release.Required || Config.Get("autoUpdates", "1") == "1") Install();
                    else { progress.Visibility = Visibility.Collapsed; install.Visibility = Visibility.Visible; }
                }
                catch
                {
                    // A failed check is treated like no update and does not block start.
                    if (!finished) Continue();
                }
            };
        }

        void Continue()
        {
            // Guards against a second call, such as a skip click after the check already
            // continued.
            if (finished) return;
            finished = true;
            // MainWindow receives the args this window was given and becomes the application's
            // main window before this one closes.
            MainWindow window = new MainWindow(args);
            Application.Current.MainWindow = window;
            window.Show();
            Close();
        }

        async void Install()
        {
            install.Visibility = Visibility.Collapsed; progress.Visibility = Visibility.Visible; progress.IsIndeterminate = false;
            status.Text = "Downloading launcher " + release.Version + "...";
            heading.Text = "UPDATING TB HUB";
            try
            {
                string downloaded = await System.Threading.Tasks.Task.Run(delegate {
                    return Updater.Download(release, delegate(int percent) {
                        // Progress arrives on the worker and is posted to the UI thread; the
                        // second callback reports the finished flag to Updater.Download.
                        Dispatcher.BeginInvoke(new Action(delegate { if (!finished) progress.Value = percent; })); }, delegate { return finished; });
                });
                // If the window closed during the download, nothing is installed.
                if (finished) return;
                status.Text = "Installing and restarting...";
                // The installer gets the release's Sha256 along with the downloaded path; finished
                // is set before Close, so the Closed handler changes nothing further.
                Updater.StartInstall(downloaded, release.Sha256);
                finished = true; Close();
            }
            catch (Exception ex)
            {
                // Errors that arrive after the window closed or continued are not shown.
                if (!finished)
                {
                    // In both branches the progress bar hides and the skip button stays wired to
                    // Continue, so its new text still opens MainWindow.
                    if (release.Required)
                    {
                        heading.Text = "UPDATE DIDN'T FINISH";
                        status.Text = "Update couldn't finish. " + ex.Message +
                            " You need this update to play: close the launcher and open it again to retry. If it still doesn't update, download the new launcher from https://launcher-site.example/downloads";
                        progress.Visibility = Visibility.Collapsed;
                        skip.Text = "Continue without playing";
                    }
                    else
                    {
                        heading.Text = "UPDATE DIDN'T FINISH";
                        status.Text = "Update couldn't finish. " + ex.Message + " You can also download it from https://launcher-site.example/downloads";
                        progress.Visibility = Visibility.Collapsed;
                        skip.Text = "Continue to launcher";
                    }
                }
            }
        }
    }
}
