/*
 * Exercises PortableGame on temporary installs: preparing and launching, patching menu labels for
 * an older asset patch version, refusing an old install of another revision, editing the config
 * for extras, moving the save folder, and recovering from an interrupted commit. Interrupt writes
 * the on-disk state a commit leaves after its moves, a stage folder with a backup plus the
 * journal, so Recover can be tested without running an import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Bbr.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bbr.Tests
{
    public class PortableGameTests
    {
        /// <summary>
        /// A progress callback that ignores every report.
        /// </summary>
        static readonly Action<int, string> Quiet = (p, s) => { };

        [Fact]
        public void PlayStartsTheRuntimeAndARunningGameBlocksChanges()
        {
            using (var install = new TestInstall())
            {
                install.AddRuntime();

                install.Game.Prepare(Quiet, CancellationToken.None);
                // Once a game from this install runs, ApplyExtras refuses with the close message
                // instead of touching files.
                install.Game.Launch();

                Assert.Single(install.RunningGames());
                Assert.Equal("Close Boom Boom Rocket before managing game files.",
                    Assert.Throws<IOException>(() => install.Game.ApplyExtras(true, false)).Message);
            }
        }

        [Fact]
        public void PrepareRepatchesLabelsOfAnOlderPatchVersion()
        {
            // The manifest records asset patch version 0, so Prepare has labels to patch.
            using (var install = new TestInstall(assetPatchVersion: 0))
            {
                byte[] label = Encoding.BigEndianUnicode.GetBytes("Xbox LIVE Marketplace");
                string menu = Path.Combine(install.Game.Assets, "menu.bin");
                // The label sits between bytes 7 and 9 in menu.bin and also makes up all of
                // default.xex.
                File.WriteAllBytes(menu, Concat(new byte[] { 7 }, label, new byte[] { 9 }));
                File.WriteAllBytes(Path.Combine(install.Game.Assets, "default.xex"), label);

                install.Game.Prepare(Quiet, CancellationToken.None);

                // The 21-character label becomes 16 characters plus 5 NULs, 42 bytes either way,
                // so the bytes around it keep their offsets.
                byte[] patched = Encoding.BigEndianUnicode.GetBytes("Download Content\0\0\0\0\0");
                Assert.Equal(Concat(new byte[] { 7 }, patched, new byte[] { 9 }), File.ReadAllBytes(menu));
                // The executable holds the same label yet is left as it was, and the manifest now
                // records version 1.
                Assert.Equal(label, File.ReadAllBytes(Path.Combine(install.Game.Assets, "default.xex")));
                Assert.Contains("\"assetPatchVersion\":1",
                    File.ReadAllText(Path.Combine(install.Game.Resources, "import-manifest.json")));
            }
        }

        [Fact]
        public void AnOlderInstallOfAnotherRevisionIsNotAdopted()
        {
            using (var install = new TestInstall(false))
            {
                // The launcher's own folder holds an older install under Game\resources.
                string old = Path.Combine(install.Root, "Game", "resources");
                Directory.CreateDirectory(Path.Combine(old, "assets"));
                Directory.CreateDirectory(Path.Combine(old, "userdata"));
                File.WriteAllText(Path.Combine(old, "assets", "default.xex"), "another revision");
                // Resources is listed before the refused adoption and compared after it.
                string[] before = Directory.GetFileSystemEntries(install.Game.Resources);

                // LegacyResources finds the old folder, and both Adopt and Prepare then refuse its
                // other revision.
                Assert.Equal(old, install.Game.LegacyResources(install.Root));
                Assert.Throws<InvalidDataException>(() => install.Game.Adopt(old, Quiet, CancellationToken.None));
                Assert.Throws<InvalidDataException>(() => install.Game.Prepare(Quiet, CancellationToken.None));

                Assert.Equal(before, Directory.GetFileSystemEntries(install.Game.Resources));
            }
        }

        [Fact]
        public void ExtrasTurnOnFullscreen()
        {
            using (var install = new TestInstall())
            {
                string config = Path.Combine(install.Game.Resources, "boom_boom_rocket.toml");
                File.WriteAllText(config, "player_name = \"Ann\"\n  fullscreen = false # windowed\n");

                // An indented line with a trailing comment is replaced by a plain fullscreen =
                // true line in the same place.
                install.Game.ApplyExtras(true, false);
                Assert.Equal("player_name = \"Ann\"\nfullscreen = true\n", File.ReadAllText(config));

                File.WriteAllText(config, "player_name = \"Ann\"\n");
                // When the key is missing it is put first, followed by CRLF, while the rest of the
                // file keeps its LF endings.
                install.Game.ApplyExtras(true, false);
                Assert.Equal("fullscreen = true\r\nplayer_name = \"Ann\"\n", File.ReadAllText(config));
            }
        }

        [Fact]
        public void SavesMoveToAnotherFolderAndBack()
        {
            using (var install = new TestInstall())
            {
                string saves = Path.Combine(install.Game.DefaultUserData, "5841086A");
                Directory.CreateDirectory(saves);
                // Only the save folder moves; the cache folder beside it does not appear in the
                // chosen place.
                Directory.CreateDirectory(Path.Combine(install.Game.DefaultUserData, "cache"));
                File.WriteAllText(Path.Combine(saves, "save.dat"), "progress");
                string chosen = Path.Combine(install.Root, "saves");

                // SetUserData returns the folder it settled on, here the chosen one as given.
                Assert.Equal(chosen, install.Game.SetUserData(chosen, Quiet, CancellationToken.None));
                Assert.Equal(chosen, install.Game.CustomUserData());
                Assert.Equal("progress", File.ReadAllText(Path.Combine(chosen, "5841086A", "save.dat")));
                Assert.False(Directory.Exists(Path.Combine(chosen, "cache")));
                // DLC now goes to the chosen folder.
                string dlc = TestPackage.Write(Path.Combine(install.Root, "dlc"), TestPackage.Dlc,
                    new Dictionary<string, byte[]> { { "song.bin", new byte[] { 5 } } });
                install.Game.Import(dlc, true, Quiet, CancellationToken.None);
                // Both the content and its header land under the chosen folder's profile path.
                Assert.True(File.Exists(Path.Combine(chosen, "0000000000000000", "5841086A", "00000002",
                    TestPackage.ContentId, "song.bin")));
                Assert.True(File.Exists(Path.Combine(chosen, "0000000000000000", "5841086A", "Headers", "00000002",
                    TestPackage.ContentId + ".header")));

                // Choosing the default folder again clears the custom location and removes its
                // location file.
                install.Game.SetUserData(install.Game.DefaultUserData, Quiet, CancellationToken.None);
                Assert.Null(install.Game.CustomUserData());
                Assert.False(File.Exists(Path.Combine(install.Game.Resources, "userdata-location.txt")));
            }
        }

        [Fact]
        public void BadSaveFolderChoicesAndAMissingSaveFolderAreRefused()
        {
            using (var install = new TestInstall())
            {
                string documents = Path.Combine(install.Root, "Documents");
                Directory.CreateDirectory(documents);
                File.WriteAllText(Path.Combine(documents, "letter.txt"), "");

                // A relative path is refused; an existing folder that already holds a file gets a
                // dedicated subfolder inside it.
                Assert.Throws<IOException>(() => install.Game.ResolveUserData("saves"));
                Assert.Equal(Path.Combine(documents, "Boom Boom Rocket Saves"), install.Game.ResolveUserData(documents));

                install.AddRuntime();
                string gone = Path.Combine(install.Root, "unplugged");
                // The location file ends in CRLF, yet the message names the path without it.
                File.WriteAllText(Path.Combine(install.Game.Resources, "userdata-location.txt"), gone + "\r\n");
                Assert.False(install.Game.UserDataAvailable());
                Assert.Equal(PortableGame.MissingUserDataMessage(gone),
                    Assert.Throws<IOException>(() => install.Game.Launch()).Message);
            }
        }

        [Fact]
        public void RecoveryRollsBackOrFinishesAnInterruptedCommit()
        {
            // Runs once with the journal uncommitted and once committed, on a fresh install each
            // time.
            foreach (bool committed in new[] { false, true })
            {
                using (var install = new TestInstall())
                {
                    string config = Interrupt(install, committed, "boom_boom_rocket.toml");

                    install.Game.Recover();

                    // Uncommitted, the backup's old config is restored; committed, the new one
                    // stays; in both cases the stage folder and journal are gone.
                    Assert.Equal(committed ? "new" : "old", File.ReadAllText(config));
                    Assert.Empty(Directory.GetDirectories(install.Game.Resources, ".import-*"));
                    Assert.False(File.Exists(Path.Combine(install.Game.Resources, ".import-journal.json")));
                }
            }
        }

        [Fact]
        public void AJournalPathOutsideResourcesStopsRecoveryBeforeAnythingMoves()
        {
            using (var install = new TestInstall())
            {
                // Two parent steps take the target out of Resources.
                string config = Interrupt(install, false, "..\\..\\boom_boom_rocket.toml");

                Assert.Throws<IOException>(() => install.Game.Recover());

                // Recover throws before moving anything: the new config and the stage folder are
                // left as they were, and the install does not report ready.
                Assert.Equal("new", File.ReadAllText(config));
                Assert.Single(Directory.GetDirectories(install.Game.Resources, ".import-*"));
                Assert.False(install.Game.Ready());
            }
        }

        [Fact]
        public void ADriveRootIsRefused()
        {
            // GetPathRoot of the temp path gives the root of its drive, for example / on Unix.
            Assert.Throws<IOException>(() => new PortableGame(Path.GetPathRoot(Path.GetTempPath())));
        }

        // Lays out a commit of a new config that stopped after its moves: the old config in the
        // stage's backup, the new one in place, and the journal.
        static string Interrupt(TestInstall install, bool committed, string target)
        {
            // The stage is a folder named .import- plus a 32-digit hex GUID inside Resources; the
            // journal stores only that name.
            string stage = Path.Combine(install.Game.Resources, ".import-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(install.Game.Resources, "boom_boom_rocket.toml");
            Directory.CreateDirectory(Path.Combine(stage, "backup"));
            File.WriteAllText(Path.Combine(stage, "backup", "0"), "old");
            File.WriteAllText(config, "new");
            var journal = new ImportJournal { stage = Path.GetFileName(stage), committed = committed };
            // Paths in the move are relative: the target to Resources, the backup to the stage
            // folder.
            journal.moves.Add(new ImportMove { source = "config.toml", target = target, backup = "backup\\0", existed = true });
            File.WriteAllText(Path.Combine(install.Game.Resources, ".import-journal.json"),
                new JavaScriptSerializer().Serialize(journal));
            return config;
        }

        static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (byte[] part in parts) all.AddRange(part);
            return all.ToArray();
        }
    }
}
