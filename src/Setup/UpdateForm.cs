using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Bbr.Setup
{
    /// <summary>
    /// The --updates window. Compares the installed release with the release feed that the
    /// UpdateFeed setting names, a JSON document {"version": "1.1.0", "url": "..."}, and offers
    /// the newer release's download page.
    /// </summary>
    internal sealed class UpdateForm : Form
    {
        private readonly string installed;
        private readonly Label status;
        private readonly Button download;
        private readonly Button close;
        private string downloadUrl;
        internal Process RunningGame;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        internal UpdateForm(string installedVersion)
        {
            installed = installedVersion;
            status = new Label();
            download = new LauncherButton(LauncherTheme.Cyan, true);
            close = new LauncherButton(LauncherTheme.Muted, false);
            SuspendLayout();
            // Layout coordinates below are authored for 96 DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Boom Boom Rocket — Updates";
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(9, 15, 23);
            ForeColor = Color.White;
            ClientSize = new Size(640, 250);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            status.BackColor = Color.Transparent;
            status.ForeColor = LauncherTheme.Muted;
            status.Location = new Point(58, 118);
            status.Size = new Size(524, 52);
            status.Text = "Checking for updates...";
            Controls.Add(status);
            download.Text = "Download";
            download.Location = new Point(302, 186);
            download.Size = new Size(150, 44);
            download.Visible = false;
            download.Click += delegate
            {
                Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
                Close();
            };
            Controls.Add(download);
            close.Text = "Close";
            close.Location = new Point(462, 186);
            close.Size = new Size(120, 44);
            close.Click += delegate { Close(); };
            Controls.Add(close);
            CancelButton = close;
            Shown += async delegate
            {
                if (GameOpen)
                {
                    // Toggling TopMost brings this window above a running game's window.
                    TopMost = true;
                    Activate();
                    TopMost = false;
                }
                await Check();
            };
            // Focus goes back to the game once this window is gone.
            FormClosed += delegate
            {
                try
                {
                    if (!GameOpen)
                    {
                        return;
                    }
                    RunningGame.Refresh();
                    if (RunningGame.MainWindowHandle != IntPtr.Zero)
                    {
                        SetForegroundWindow(RunningGame.MainWindowHandle);
                    }
                }
                catch (InvalidOperationException)
                {
                    // The game closed between the check and the activation.
                }
            };
            ResumeLayout(true);
        }

        private bool GameOpen
        {
            get
            {
                try
                {
                    return RunningGame != null && !RunningGame.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The installed release's version, the first line of resources\version.txt, or null
        /// when the file is missing or empty.
        /// </summary>
        internal static string CurrentVersion(string resources)
        {
            try
            {
                string path = Path.Combine(resources, "version.txt");
                string line = File.Exists(path) ? File.ReadLines(path).FirstOrDefault() : null;
                return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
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

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            LauncherTheme.Paint(e.Graphics, ClientSize, "U P D A T E S", false);
        }

        private async Task Check()
        {
            Dictionary<string, object> release = null;
            try
            {
                // The feed is read off the UI thread, so the window stays responsive. The setting
                // is read from the exe's .config each time.
                release = await Task.Run(delegate
                {
                    KeyValueConfigurationElement feed = ConfigurationManager.OpenExeConfiguration(
                        ConfigurationUserLevel.None).AppSettings.Settings["UpdateFeed"];
                    if (feed == null || string.IsNullOrWhiteSpace(feed.Value))
                    {
                        return null;
                    }
                    using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                            client.DownloadString(feed.Value));
                    }
                });
            }
            catch (Exception)
            {
                // No setting, no answer or no document: the check could not be made.
            }
            if (IsDisposed)
            {
                return;
            }
            object value = null, url = null;
            Version latest;
            if (release == null || !release.TryGetValue("version", out value)
                || !Version.TryParse(value as string, out latest))
            {
                status.Text = "Could not check for updates. Check your connection and try again later.";
                return;
            }
            Version current;
            // An unknown installed version counts as older than any release.
            if (Version.TryParse(installed, out current) && current >= latest)
            {
                status.Text = "Boom Boom Rocket is up to date (version " + installed + ").";
                return;
            }
            release.TryGetValue("url", out url);
            downloadUrl = url as string;
            Uri page;
            // Only a web page is opened, never a program or file that the feed names.
            download.Visible = Uri.TryCreate(downloadUrl, UriKind.Absolute, out page)
                && (page.Scheme == Uri.UriSchemeHttp || page.Scheme == Uri.UriSchemeHttps);
            status.Text = "A newer version is available: " + value + " (you have "
                + (installed ?? "an unknown version") + ").";
        }
    }
}
