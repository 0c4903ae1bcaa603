/*
 * Drives the setup and updates windows end to end: each test builds temporary installs or feeds,
 * hands an async body to OnUiThread, and reads the resulting labels and buttons. OnUiThread queues
 * the body to one background STA thread that owns every window, pumps messages until the body's
 * task completes, and carries any failure back to the waiting test thread. SetupStatus and
 * CheckUpdates wrap that path for one window each, polling a status label until its text settles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bbr.Setup;
using Xunit;

namespace Bbr.Tests
{
    public class FormTests
    {
        static readonly Dictionary<string, byte[]> Songs = new Dictionary<string, byte[]> { { "song.bin", new byte[] { 5 } } };

        [Fact]
        public void FitToShrinksTheWindowOnlyForASmallScreen()
        {
            using (var install = new TestInstall(false))
            {
                OnUiThread(async delegate
                {
                    using (var form = new ImportForm(install.Game, false, null, false, true))
                    {
                        Size design = form.ClientSize;
                        // A work area far larger than the design leaves the window untouched and
                        // FitTo reports false; a 1024 by 600 area makes it shrink both the window
                        // and its font.
                        Assert.False(form.FitTo(new Rectangle(0, 0, 3000, 3000)));
                        Assert.Equal(design, form.ClientSize);

                        Assert.True(form.FitTo(new Rectangle(0, 0, 1024, 600)));
                        Assert.True(form.ClientSize.Height < 600 && form.ClientSize.Width < design.Width);
                        Assert.True(form.Font.SizeInPoints < 10F);
                    }
                    await Task.Yield();
                });
            }
        }

        [Fact]
        public void TheSetupWindowOpensWithTheInstallsState()
        {
            using (var fresh = new TestInstall(false))
            using (var ready = new TestInstall())
            using (var unplugged = new TestInstall())
            {
                TestPackage.Write(Path.Combine(fresh.Root, "rock.pkg"), TestPackage.Dlc, Songs);
                // The location file names a folder that does not exist, so this install's status
                // is the notice passed in.
                File.WriteAllText(Path.Combine(unplugged.Game.Resources, "userdata-location.txt"), "/unplugged");
                Assert.StartsWith("Choose your original package to start.", SetupStatus(fresh.Game, false, null));
                Assert.StartsWith("Game ready. Re-import your package", SetupStatus(ready.Game, true, null));
                Assert.Equal("Your save folder is not available.", SetupStatus(unplugged.Game, true, "Your save folder is not available."));
            }
        }

        // Opens the setup window as Program does (first run, or --setup, with its notice) and
        // returns its status line; Play is enabled only for a ready install.
        static string SetupStatus(PortableGame game, bool rerun, string notice)
        {
            string status = null;
            OnUiThread(async delegate
            {
                using (var form = new ImportForm(game, false, null, false, rerun) { Notice = notice })
                {
                    form.Show();
                    // The status line is found by its fixed position, so moving that label in the
                    // window's layout breaks this lookup.
                    Label line = form.Controls.OfType<Label>().Single(l => l.Location == new Point(167, 676));
                    // Waits up to 200 times 50 ms, 10 seconds, for any status, then 100 ms more so
                    // a second status written right after the first is the one read.
                    for (int wait = 0; line.Text.Length == 0 && wait < 200; wait++) await Task.Delay(50);
                    await Task.Delay(100);
                    status = line.Text;
                    Assert.Equal(game.Ready(), form.Controls.OfType<LauncherButton>().Single(b => b.Text == "Play").Enabled);
                }
            });
            return status;
        }

        [Fact]
        public void DlcChosenBeforeTheGameIsHeld()
        {
            using (var install = new TestInstall(false))
            {
                string dlc = TestPackage.Write(Path.Combine(install.Root, "rock.pkg"), TestPackage.Dlc, Songs);
                OnUiThread(async delegate
                {
                    using (var form = new ImportForm(install.Game, false, null, false, true))
                    {
                        // Choosing a DLC on an install that is not ready only names it: Play stays
                        // off and no user data folder is created.
                        await form.SelectInput(dlc, false, true);

                        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Selected DLC: rock.pkg");
                        Assert.False(form.Controls.OfType<LauncherButton>().Single(b => b.Text == "Play").Enabled);
                        Assert.False(Directory.Exists(install.Game.DefaultUserData));
                    }
                });
            }
        }

        [Fact]
        public void DlcForARunningGameClosesItImportsAndStartsItAgain()
        {
            using (var install = new TestInstall())
            {
                install.AddRuntime();
                install.Game.Launch();
                Process running = install.RunningGames().Single();
                string dlc = TestPackage.Write(Path.Combine(install.Root, "rock.pkg"), TestPackage.Dlc, Songs);
                OnUiThread(async delegate
                {
                    // As Program opens it for --dlc --game-pid=N and a package path.
                    var form = new ImportForm(install.Game, true, dlc, true) { RunningGame = running };
                    form.Show();
                    for (int wait = 0; !form.IsDisposed && wait < 400; wait++) await Task.Delay(50);
                    Assert.True(form.IsDisposed);
                });

                // The game that was running has exited, the song is in place, and exactly one game
                // from this install runs again.
                Assert.True(running.HasExited);
                Assert.True(File.Exists(Path.Combine(install.Game.DefaultUserData, "0000000000000000", "5841086A",
                    "00000002", TestPackage.ContentId, "song.bin")));
                Assert.Single(install.RunningGames());
            }
        }

        [Fact]
        public void UpdatesCompareTheInstalledVersionWithTheFeed()
        {
            using (var install = new TestInstall(false))
            {
                string feed = Path.Combine(install.Root, "feed.json");
                string installed = UpdateForm.CurrentVersion(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources"));
                Assert.Equal("1.0.0", installed);

                // Three feeds: a newer version, the same version, and a path that does not exist,
                // which the window reports as a failed check.
                File.WriteAllText(feed, "{\"version\": \"1.1.0\", \"url\": \"https://example.invalid/download\"}");
                Assert.StartsWith("A newer version is available: 1.1.0", CheckUpdates(installed, new Uri(feed).AbsoluteUri));
                File.WriteAllText(feed, "{\"version\": \"1.0.0\"}");
                Assert.StartsWith("Boom Boom Rocket is up to date", CheckUpdates(installed, new Uri(feed).AbsoluteUri));
                Assert.StartsWith("Could not check for updates", CheckUpdates(installed, new Uri(feed + ".gone").AbsoluteUri));
            }
        }

        // Shows the updates window with UpdateFeed set to feed and returns its status once the
        // check is done.
        static string CheckUpdates(string installed, string feed)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing the key first leaves it holding only this feed; the save puts it in the
            // test executable's configuration file before the window opens.
            config.AppSettings.Settings.Remove("UpdateFeed");
            config.AppSettings.Settings.Add("UpdateFeed", feed);
            config.Save();
            string status = null;
            OnUiThread(async delegate
            {
                using (var form = new UpdateForm(installed))
                {
                    form.Show();
                    Label label = form.Controls.OfType<Label>().Single();
                    // Polls for up to 10 seconds while the label still shows the checking text.
                    for (int wait = 0; label.Text.StartsWith("Checking") && wait < 200; wait++) await Task.Delay(50);
                    status = label.Text;
                    Assert.Equal(status.StartsWith("A newer"), form.Controls.OfType<LauncherButton>().Single(b => b.Text == "Download").Visible);
                }
            });
            return status;
        }

        // Mono's Windows Forms keeps to the thread that first used it, so every window of the
        // tests runs on this one thread, which pumps messages until the body's task ends.
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();
        /// <summary>
        /// Field initializers run in order, so UiWork exists before this thread starts consuming
        /// it; the thread is started once, when the class is first used.
        /// </summary>
        static readonly Thread UiThread = StartUiThread();

        static Thread StartUiThread()
        {
            var thread = new Thread(delegate()
            {
                // Installing this context makes awaits inside a body resume on this thread, where
                // the windows were created.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Queued actions run one at a time in the order added; the loop blocks while the
                // queue is empty.
                foreach (Action work in UiWork.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            // Windows Forms expects a single-threaded apartment; as a background thread it does
            // not keep the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        static void OnUiThread(Func<Task> body)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(delegate
                {
                    try
                    {
                        Task task = body();
                        // DoEvents pumps the window messages the body waits on, such as painting,
                        // timers and posted continuations; the 10 ms sleep keeps the loop from
                        // spinning.
                        while (!task.IsCompleted)
                        {
                            Application.DoEvents();
                            Thread.Sleep(10);
                        }
                        // GetResult rethrows the task's own exception rather than an
                        // AggregateException.
                        task.GetAwaiter().GetResult();
                    }
                    catch (Exception error)
                    {
                        failure = error;
                    }
                    // Set after the catch, so the waiting test is released whether the body passed
                    // or failed.
                    done.Set();
                });
                // If the minute runs out the test fails here, while the action may still be
                // running on the UI thread.
                Assert.True(done.Wait(60000), "The window did not finish within a minute.");
            }
            // Capture and Throw keep the original stack trace, so an assertion failing on the UI
            // thread fails this test as if thrown here.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
