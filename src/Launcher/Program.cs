/*
 * Parses the command line, then starts the game directly, opens the update window, or opens the
 * import and management window. The installation is located from the launcher's own base
 * directory. A process id given on the command line is accepted only if that process runs
 * boom_boom_rocket.exe from this installation's game.Resources folder. Any exception is reported
 * in a message box, and the exit code is 1.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Bbr.Setup;

namespace Bbr.Launcher {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            try {
                // Clearing these two AppContext switches lets System.IO on .NET Framework accept
                // paths longer than the classic MAX_PATH limit.
                AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
                AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
                PortableGame game = new PortableGame(AppDomain.CurrentDomain.BaseDirectory);
                bool manage = false;
                bool dlc = false;
                bool setupMode = false;
                bool updateMode = false;
                string input = null;
                System.Diagnostics.Process runningGame = null;
                // Arguments are matched one by one. The first existing file or folder becomes
                // input, and a second path or an unknown switch throws.
                foreach (string arg in args) {
                    if (arg == "--manage") manage = true;
                    else if (arg == "--dlc") {
                        // --dlc also turns on manage mode, so the management window opens with the
                        // DLC flag set.
                        manage = true;
                        dlc = true;
                    }
                    else if (arg == "--updates") {
                        updateMode = true;
                    }
                    else if (arg == "--setup") setupMode = true;
                    else if (arg.StartsWith("--wait-pid=")) {
                        int gamePid;
                        if (!int.TryParse(arg.Substring("--wait-pid=".Length), out gamePid)) {
                            throw new ArgumentException("Invalid game process.");
                        }
                        // GetProcessById throws ArgumentException when no process has that id, so
                        // a game that has already exited is skipped. A wrong executable or a
                        // timeout still propagates as IOException.
                        try {
                            using (var waited = System.Diagnostics.Process.GetProcessById(gamePid)) {
                                if (!string.Equals(waited.MainModule.FileName, Path.Combine(game.Resources, "boom_boom_rocket.exe"), StringComparison.OrdinalIgnoreCase)) {
                                    throw new IOException("Not this installation's game process.");
                                }
                                // The game gets up to 30000 ms, which is 30 seconds, to exit
                                // before the launcher gives up.
                                if (!waited.WaitForExit(30000)) {
                                    throw new IOException("The game is still closing. Open Manage Game Files again after it closes.");
                                }
                            }
                        }
                        catch (ArgumentException) {}
                    }
                    else if (arg.StartsWith("--game-pid=")) {
                        int gamePid;
                        if (!int.TryParse(arg.Substring("--game-pid=".Length), out gamePid)) {
                            throw new ArgumentException("Invalid game process.");
                        }
                        try {
                            // This handle is not disposed here, because the form receives it as
                            // RunningGame. If the id no longer exists, it stays null.
                            runningGame = System.Diagnostics.Process.GetProcessById(gamePid);
                            if (!string.Equals(runningGame.MainModule.FileName, Path.Combine(game.Resources, "boom_boom_rocket.exe"), StringComparison.OrdinalIgnoreCase)) {
                                runningGame.Dispose();
                                throw new IOException("Not this installation's game process.");
                            }
                        }
                        catch (ArgumentException) { runningGame = null; }
                    }
                    else if (input == null && (File.Exists(arg) || Directory.Exists(arg))) input = arg;
                    else throw new ArgumentException("Use Boom Boom Rocket.exe [package-or-folder], --setup or --manage.");
                }
                if (updateMode) {
                    // The named mutex makes update mode single-instance. A second launcher started
                    // with --updates gets ownsCheck false and exits with 0.
                    using (Mutex checkMutex = new Mutex(true, "BoomBoomRocket.CheckForUpdates", out bool ownsCheck)) {
                        if (!ownsCheck) return 0;
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new UpdateForm(UpdateForm.CurrentVersion(game.Resources)) { RunningGame = runningGame });
                        return 0;
                    }
                }
                string notice = null;
                // With no switches and no input, a ready installation starts the game without
                // showing any window, provided the save folder can be reached.
                if (!manage && !setupMode && input == null && game.Ready()) {
                    if (game.UserDataAvailable()) {
                        // Prepare receives an empty progress callback and a token that never
                        // cancels, so it runs to completion before Launch.
                        game.Prepare((p, s) => { }, CancellationToken.None);
                        game.Launch();
                        return 0;
                    }
                    // An unreachable custom save folder switches to the setup screen, which shows
                    // this notice.
                    setupMode = true;
                    notice = "Your save folder is not available: " + game.CustomUserData() + ". Reconnect its drive, or change Save folder, then click Play.";
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Setup mode is passed only when manage is off, so --manage or --dlc takes
                // priority over --setup.
                Application.Run(new ImportForm(game, manage, input, dlc, setupMode && !manage) { Notice = notice, RunningGame = runningGame });
                return 0;
            }
            catch (Exception error) {
                // Argument errors, process checks and form failures all end here with exit code 1.
                MessageBox.Show(error.Message, "Boom Boom Rocket", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
