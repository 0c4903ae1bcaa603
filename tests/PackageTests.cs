/*
 * Checks how PortableGame handles package files built by TestPackage.Write: which packages
 * ValidatePackage accepts, that a rejected game import changes nothing, how deep and where
 * FindPackages looks, and that importing the same DLC twice extracts its files, writes its header
 * and records it in the manifest only once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Bbr.Setup;
using Xunit;

namespace Bbr.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// A name with a slash, so the package holds a folder entry as well as the file.
        /// </summary>
        static readonly Dictionary<string, byte[]> Songs = new Dictionary<string, byte[]> { { "songs/a.bin", new byte[] { 1, 2, 3 } } };

        [Fact]
        public void PackagesAreToldApartAndOnlyThisGamesAreAccepted()
        {
            using (var install = new TestInstall(false))
            {
                string dlc = TestPackage.Write(Path.Combine(install.Root, "dlc"), TestPackage.Dlc, Songs);
                string game = TestPackage.Write(Path.Combine(install.Root, "game"), TestPackage.Game,
                    new Dictionary<string, byte[]> { { "default.xex", Encoding.ASCII.GetBytes("another revision") } });
                // Same DLC layout but with a title ID other than TestPackage.TitleId.
                string other = TestPackage.Write(Path.Combine(install.Root, "other"), TestPackage.Dlc, Songs, 0x4D5307E6);
                string text = Path.Combine(install.Root, "text");
                // Starts with the same four characters TestPackage writes as the package magic, so
                // those alone must not make a file pass.
                File.WriteAllText(text, "LIVE notes, not a package");

                // The DLC passes with true and fails with false; the game package of another
                // revision fails either way, with the message shown when the argument is false.
                PortableGame.ValidatePackage(dlc, true);
                Assert.Throws<InvalidDataException>(() => PortableGame.ValidatePackage(dlc, false));
                Assert.Throws<InvalidDataException>(() => PortableGame.ValidatePackage(game, true));
                Assert.Equal("Unsupported Boom Boom Rocket executable revision. Your installed game has not been changed.",
                    Assert.Throws<InvalidDataException>(() => PortableGame.ValidatePackage(game, false)).Message);
                Assert.Throws<InvalidDataException>(() => PortableGame.ValidatePackage(other, true));
                Assert.Throws<InvalidDataException>(() => PortableGame.ValidatePackage(text, true));
            }
        }

        [Fact]
        public void GameImportOfAnotherRevisionLeavesTheInstallUnchanged()
        {
            using (var install = new TestInstall())
            {
                string game = TestPackage.Write(Path.Combine(install.Root, "game"), TestPackage.Game,
                    new Dictionary<string, byte[]> { { "default.xex", Encoding.ASCII.GetBytes("another revision") } });
                // Every entry under Resources is listed before the import and compared after it,
                // so any file the failed import left or removed shows up.
                string[] before = Directory.GetFileSystemEntries(install.Game.Resources, "*", SearchOption.AllDirectories);

                Assert.Throws<InvalidDataException>(() =>
                    install.Game.Import(game, false, (p, s) => { }, CancellationToken.None));

                Assert.Equal(before, Directory.GetFileSystemEntries(install.Game.Resources, "*", SearchOption.AllDirectories));
                // The installed executable still holds the text TestInstall wrote.
                Assert.Equal("stand-in executable", File.ReadAllText(Path.Combine(install.Game.Assets, "default.xex")));
            }
        }

        [Fact]
        public void FindPackagesSearchesFourLevelsAndSkipsOtherFiles()
        {
            using (var install = new TestInstall(false))
            {
                string search = Path.Combine(install.Root, "search");
                string deep = Path.Combine(search, "a", "b", "c", "d");
                // Depths from the search folder: top.pkg at 0, nested.pkg four folders down,
                // too-deep.pkg five.
                Directory.CreateDirectory(Path.Combine(deep, "e"));
                Directory.CreateDirectory(Path.Combine(search, "resources"));
                Directory.CreateDirectory(Path.Combine(install.Root, "elsewhere"));
                string top = TestPackage.Write(Path.Combine(search, "top.pkg"), TestPackage.Dlc, Songs);
                string nested = TestPackage.Write(Path.Combine(deep, "nested.pkg"), TestPackage.Dlc, Songs);
                TestPackage.Write(Path.Combine(deep, "e", "too-deep.pkg"), TestPackage.Dlc, Songs);
                TestPackage.Write(Path.Combine(search, "resources", "own.pkg"), TestPackage.Dlc, Songs);
                TestPackage.Write(Path.Combine(install.Root, "elsewhere", "linked.pkg"), TestPackage.Dlc, Songs);
                TestPackage.Write(Path.Combine(search, "game.pkg"), TestPackage.Game, Songs);
                File.WriteAllText(Path.Combine(search, "notes.txt"), "LIVE notes");
                // A link is never followed, so nothing is found or changed through it.
                System.Diagnostics.Process.Start("ln", "-s \"" + Path.Combine(install.Root, "elsewhere") + "\" \"" +
                    Path.Combine(search, "link") + "\"").WaitForExit();

                // With both flags true only nested and top come back, in the ordinal order of
                // their full paths; the too-deep file, the one under resources, the one behind the
                // link, game.pkg and notes.txt are left out. With the last flag false only top
                // remains, and with the first false nothing is found.
                Assert.Equal(new[] { nested, top }, PortableGame.FindPackages(search, true, true));
                Assert.Equal(new[] { top }, PortableGame.FindPackages(search, true, false));
                Assert.Empty(PortableGame.FindPackages(search, false, true));
                // A PortableGame whose path runs through the link is refused.
                Assert.Throws<IOException>(() => new PortableGame(Path.Combine(search, "link", "game")));
            }
        }

        [Fact]
        public void DlcImportExtractsFilesHeaderAndConfigOnce()
        {
            using (var install = new TestInstall())
            {
                // 9000 bytes fill three blocks of 4096, 4096 and 808, so the file is written in
                // reverse and read back through the hash chain.
                byte[] song = Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();
                string dlc = TestPackage.Write(Path.Combine(install.Root, "dlc"), TestPackage.Dlc,
                    new Dictionary<string, byte[]> { { "songs/rock/song.bin", song }, { "info.txt", new byte[] { 42 } } });
                string profile = Path.Combine(install.Game.DefaultUserData, "0000000000000000", "5841086A");

                install.Game.Import(dlc, true, (p, s) => { }, CancellationToken.None);
                install.Game.Import(dlc, true, (p, s) => { }, CancellationToken.None);

                string folder = Path.Combine(profile, "00000002", TestPackage.ContentId);
                Assert.Equal(song, File.ReadAllBytes(Path.Combine(folder, "songs", "rock", "song.bin")));
                Assert.Equal(new byte[] { 42 }, File.ReadAllBytes(Path.Combine(folder, "info.txt")));
                // A single content folder after two imports shows the second did not add a copy.
                Assert.Single(Directory.GetDirectories(Path.Combine(profile, "00000002")));
                byte[] header = File.ReadAllBytes(Path.Combine(profile, "Headers", "00000002", TestPackage.ContentId + ".header"));
                // The header file is 320 bytes: the display name as big-endian UTF-16 at offset 8
                // (18 bytes, 9 characters) and the 40-character content ID in ASCII at 264.
                Assert.Equal(320, header.Length);
                Assert.Equal("Rock Pack", Encoding.BigEndianUnicode.GetString(header, 8, 18));
                Assert.Equal(TestPackage.ContentId, Encoding.ASCII.GetString(header, 264, 40));
                Assert.Contains("\"dlc\":[\"" + TestPackage.ContentId + "\"]",
                    File.ReadAllText(Path.Combine(install.Game.Resources, "import-manifest.json")));
                // The expected player name is the user name kept to letters, digits and spaces and
                // cut to 15 characters.
                string name = new string(System.Environment.UserName.Where(c => char.IsLetterOrDigit(c) || c == ' ').Take(15).ToArray());
                Assert.Equal("fullscreen = false\nplayer_name = \"" + name + "\"\n",
                    File.ReadAllText(Path.Combine(install.Game.Resources, "boom_boom_rocket.toml")));
            }
        }
    }
}
