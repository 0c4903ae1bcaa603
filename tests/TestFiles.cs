/*
 * Builds the files the tests run against. TestInstall makes a uniquely named folder under the temp
 * path with resources and defaults.toml, plus, when ready, an assets folder and a manifest, and
 * wraps it in a PortableGame; Dispose kills this folder's game processes before deleting it.
 * TestPackage.Write assembles a header block, one hash block, the file table and the data blocks,
 * each padded to 4096 bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Bbr.Setup;

namespace Bbr.Tests
{
    /// <summary>
    /// A portable folder in a temporary directory, laid out as PortableGame leaves a finished
    /// import: assets, defaults.toml and import-manifest.json. Deleted on Dispose, along with any
    /// game runtime still running from it.
    /// </summary>
    internal sealed class TestInstall : IDisposable
    {
        internal const string PinnedXex = "B1BC45589CEC79E375E23FC48C122FA5902A2DFD6E3C9C765064DCD9E1A8709B";
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "bbr-" + Guid.NewGuid().ToString("N"));
        internal readonly PortableGame Game;

        internal TestInstall(bool ready = true, int assetPatchVersion = 1)
        {
            // defaults.toml comes from the resources folder of the test build output, so it must
            // be there.
            string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources");
            Directory.CreateDirectory(Path.Combine(Root, "resources"));
            File.Copy(Path.Combine(built, "defaults.toml"), Path.Combine(Root, "resources", "defaults.toml"));
            Game = new PortableGame(Root);
            // A not-ready install has no assets folder and no manifest.
            if (!ready) return;
            Directory.CreateDirectory(Game.Assets);
            File.WriteAllText(Path.Combine(Game.Assets, "default.xex"), "stand-in executable");
            File.WriteAllText(Path.Combine(Game.Resources, "import-manifest.json"), new JavaScriptSerializer().Serialize(
                new ImportManifest { schema = 1, xexSha256 = PinnedXex, assetPatchVersion = assetPatchVersion }));
        }

        // Puts the game runtime's stand-in where Launch starts it.
        internal void AddRuntime()
        {
            string exe = Path.Combine(Game.Resources, "boom_boom_rocket.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "boom_boom_rocket.exe"), exe);
            // Marks the copy executable with chmod so Launch can start it.
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + exe + "\"") { UseShellExecute = false }).WaitForExit();
        }

        internal List<Process> RunningGames()
        {
            return Process.GetProcessesByName("boom_boom_rocket").Where(p =>
            {
                // Only processes whose executable path lies under this Root count; a process that
                // exited or cannot be read counts as none.
                try { return p.MainModule.FileName.StartsWith(Root); }
                catch (Exception) { return false; }
            }).ToList();
        }

        public void Dispose()
        {
            foreach (Process process in RunningGames())
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Writes small LIVE packages: the header fields StfsPackage reads, one level-0 hash block,
    /// a one-block file table and the files. A name with '/' lands in folders. A file of several
    /// blocks takes them in reverse order, so they are found only through the hash chain.
    /// </summary>
    internal static class TestPackage
    {
        internal const uint Game = 0x000D0000, Dlc = 0x00000002, TitleId = 0x5841086A;
        internal const string ContentId = "00112233445566778899AABBCCDDEEFF01234567";

        internal static string Write(string path, uint type, IDictionary<string, byte[]> files, uint title = TitleId)
        {
            byte[] header = new byte[0x1000], hashes = new byte[0x1000], table = new byte[0x1000];
            Encoding.ASCII.GetBytes("LIVE").CopyTo(header, 0);
            for (int i = 0; i < 20; i++) header[0x32C + i] = Convert.ToByte(ContentId.Substring(i * 2, 2), 16);
            BigEndian(header, 0x340, 0x971, 4);
            BigEndian(header, 0x344, type, 4);
            BigEndian(header, 0x360, title, 4);
            header[0x37B] = 1;
            header[0x37C] = 1;
            Encoding.BigEndianUnicode.GetBytes("Rock Pack").CopyTo(header, 0x411);
            // The file table is block 0, so data blocks are numbered from 1.
            var blocks = new List<byte[]> { table };
            var folders = new Dictionary<string, int>();
            int entry = 0;
            foreach (var file in files)
            {
                string[] parts = file.Key.Split('/');
                // Folders get one entry per path prefix, created on first use; 0xFFFF marks the
                // root. For songs/rock/song.bin: entry 0 songs, parent 0xFFFF; entry 1 rock,
                // parent 0; entry 2 song.bin, parent 1.
                int parent = 0xFFFF;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    string folder = string.Join("/", parts.Take(i + 1));
                    if (!folders.ContainsKey(folder))
                    {
                        Entry(table, entry, parts[i], 0x80, 0, 0, parent, 0);
                        folders[folder] = entry++;
                    }
                    parent = folders[folder];
                }
                // Rounds up to whole blocks: 9000 bytes give 3, an empty file 0.
                int count = (file.Value.Length + 0xFFF) / 0x1000;
                // Traced for three blocks starting at block 1: the last chunk is added first as
                // block 1, then the middle as 2, the first as 3; numbers is [3, 2, 1], so the
                // chain runs 3 to 2 to 1, where 0xFFFFFF ends it.
                int[] numbers = Enumerable.Range(blocks.Count, count).Reverse().ToArray();
                for (int i = 0; i < count; i++)
                {
                    blocks.Add(file.Value.Skip((count - 1 - i) * 0x1000).Take(0x1000).ToArray());
                    // Each hash entry is 0x18 bytes, with the next block number as 3 big-endian
                    // bytes at 0x15.
                    BigEndian(hashes, numbers[i] * 0x18 + 0x15, i + 1 < count ? numbers[i + 1] : 0xFFFFFF, 3);
                }
                // Flag 0x40 is set only for files of at most one block; an empty file starts at
                // block 0.
                Entry(table, entry++, parts.Last(), (byte)(count > 1 ? 0 : 0x40), count,
                    count > 0 ? numbers[0] : 0, parent, file.Value.Length);
            }
            using (var output = File.Create(path))
            {
                output.Write(header, 0, header.Length);
                output.Write(hashes, 0, hashes.Length);
                foreach (byte[] block in blocks)
                {
                    output.Write(block, 0, block.Length);
                    // Pads each block to 4096 bytes; only the last chunk of a file can be shorter.
                    output.Write(new byte[0x1000 - block.Length], 0, 0x1000 - block.Length);
                }
            }
            return path;
        }

        static void Entry(byte[] table, int index, string name, byte flags, int blocks, int first, int parent, int size)
        {
            // Each entry is 0x40 bytes: ASCII name at 0, flags ORed with the name length at 0x28,
            // block count twice as 3 little-endian bytes at 0x29 and 0x2C, first block likewise at
            // 0x2F, parent as 2 big-endian bytes at 0x32 and size as 4 at 0x34.
            int o = index * 0x40;
            Encoding.ASCII.GetBytes(name).CopyTo(table, o);
            table[o + 0x28] = (byte)(flags | name.Length);
            for (int i = 0; i < 3; i++)
            {
                table[o + 0x29 + i] = table[o + 0x2C + i] = (byte)(blocks >> (8 * i));
                table[o + 0x2F + i] = (byte)(first >> (8 * i));
            }
            BigEndian(table, o + 0x32, parent, 2);
            BigEndian(table, o + 0x34, size, 4);
        }

        static void BigEndian(byte[] data, int offset, long value, int length)
        {
            // Writes from the last byte backward, shifting value right by 8 each step: parent 1
            // with length 2 gives 00 01.
            for (int i = length - 1; i >= 0; i--, value >>= 8) data[offset + i] = (byte)value;
        }
    }
}
