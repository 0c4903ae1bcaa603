using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Bbr.Setup
{
    /// <summary>
    /// Reads an Xbox 360 STFS package (CON, LIVE or PIRS): the user's own game package or DLC
    /// package. The constructor checks that the package is this game's and of the kind asked
    /// for, so an InvalidDataException tells a DLC file from the game.
    /// </summary>
    internal sealed class StfsPackage : IDisposable
    {
        // The game's title id, also the name of its folder under the save profile.
        const uint TitleId = 0x5841086A;
        const uint ArcadeTitle = 0x000D0000;
        const uint MarketplaceContent = 0x00000002;
        const int BlockSize = 0x1000;
        // Data blocks covered by one level-0 and by one level-1 hash table.
        const int Level0Blocks = 0xAA;
        const int Level1Blocks = 0x70E4;
        const int EntrySize = 0x40;

        sealed class Entry
        {
            internal string Name;
            internal bool Folder;
            internal bool Consecutive;
            internal int Blocks;
            internal int FirstBlock;
            internal int Parent;
            internal long Size;
        }

        readonly FileStream input;
        readonly long blockBase;
        // Blocks that one hash table takes: 1, or 2 when the package keeps two copies.
        readonly int tableBlocks;
        readonly List<Entry> entries = new List<Entry>();
        readonly string displayName;

        // The header's content id as 40 upper-case hex characters.
        internal readonly string ContentId;

        // The folder and header name of imported DLC. Starts as ContentId.
        internal string ContentName;

        internal StfsPackage(string path, bool dlc)
        {
            input = File.OpenRead(path);
            try
            {
                byte[] header = new byte[0x491];
                if (Read(0, header, header.Length) != header.Length)
                    throw new InvalidDataException("This file is not an Xbox 360 package.");
                string magic = Encoding.ASCII.GetString(header, 0, 4);
                if (magic != "CON " && magic != "LIVE" && magic != "PIRS")
                    throw new InvalidDataException("This file is not an Xbox 360 package.");
                if (BigEndian(header, 0x360, 4) != TitleId)
                    throw new InvalidDataException("This package is not for Boom Boom Rocket.");
                uint type = (uint)BigEndian(header, 0x344, 4);
                if (dlc && type != MarketplaceContent)
                    throw new InvalidDataException("This package is not Boom Boom Rocket DLC.");
                if (!dlc && type != ArcadeTitle)
                    throw new InvalidDataException("This package is not the Boom Boom Rocket game. Choose the game package, not DLC.");
                ContentId = BitConverter.ToString(header, 0x32C, 20).Replace("-", "");
                ContentName = ContentId;
                displayName = Encoding.BigEndianUnicode.GetString(header, 0x411, 0x80).Split('\0')[0];
                blockBase = (BigEndian(header, 0x340, 4) + 0xFFF) & ~0xFFFL;
                tableBlocks = (header[0x37B] & 1) != 0 ? 1 : 2;
                ReadFileTable(LittleEndian(header, 0x37C, 2), LittleEndian(header, 0x37E, 3));
            }
            catch
            {
                input.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            input.Dispose();
        }

        // Reads the file table: entries of 0x40 bytes, 64 a block, up to the first empty name.
        void ReadFileTable(int count, int first)
        {
            byte[] block = new byte[BlockSize];
            for (int b = 0; b < count; b++)
            {
                ReadBlock(first + b, block, BlockSize);
                for (int offset = 0; offset < BlockSize; offset += EntrySize)
                {
                    int length = block[offset + 0x28] & 0x3F;
                    if (length == 0) return;
                    var entry = new Entry
                    {
                        Name = Encoding.ASCII.GetString(block, offset, Math.Min(length, 0x28)),
                        Folder = (block[offset + 0x28] & 0x80) != 0,
                        Consecutive = (block[offset + 0x28] & 0x40) != 0,
                        Blocks = LittleEndian(block, offset + 0x29, 3),
                        FirstBlock = LittleEndian(block, offset + 0x2F, 3),
                        Parent = (short)BigEndian(block, offset + 0x32, 2),
                        Size = BigEndian(block, offset + 0x34, 4)
                    };
                    // A name that is not one plain file name could lead an extraction out of its
                    // folder.
                    if (entry.Name == "." || entry.Name == ".." || entry.Name.IndexOf('\\') >= 0 ||
                        entry.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        throw new InvalidDataException("The package holds an invalid file name.");
                    entries.Add(entry);
                }
            }
        }

        /// <summary>
        /// One file at the package root.
        /// </summary>
        internal byte[] ReadFile(string name)
        {
            Entry entry = entries.FirstOrDefault(e => e.Parent == -1 && !e.Folder &&
                e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                throw new InvalidDataException("The package does not contain " + name + ".");
            using (var output = new MemoryStream())
            {
                Copy(entry, output, CancellationToken.None);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Writes every folder and file of the package under folder.
        /// </summary>
        internal void Extract(string folder, Action<int, string> progress, CancellationToken cancel)
        {
            Directory.CreateDirectory(folder);
            long total = Math.Max(1, entries.Sum(e => e.Folder ? 0 : e.Size)), done = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                Entry entry = entries[i];
                string path = Path.Combine(folder, RelativePath(i));
                if (entry.Folder)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                progress((int)(done * 100 / total), entry.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    Copy(entry, output, cancel);
                done += entry.Size;
            }
        }

        string RelativePath(int index)
        {
            string path = entries[index].Name;
            // Each step goes to a parent; more steps than entries means the parents loop.
            for (int parent = entries[index].Parent, steps = 0; parent != -1; parent = entries[parent].Parent, steps++)
            {
                if (parent < 0 || parent >= entries.Count || steps > entries.Count || !entries[parent].Folder)
                    throw new InvalidDataException("The package's file table is damaged.");
                path = Path.Combine(entries[parent].Name, path);
            }
            return path;
        }

        /// <summary>
        /// Writes the content record that the game runtime reads to list DLC (320 bytes,
        /// big-endian).
        /// </summary>
        internal void WriteDlcHeader(string path)
        {
            byte[] record = new byte[320];
            PutBigEndian(record, 0, 1);
            PutBigEndian(record, 4, MarketplaceContent);
            byte[] name = Encoding.BigEndianUnicode.GetBytes(displayName);
            Buffer.BlockCopy(name, 0, record, 8, Math.Min(name.Length, 256));
            byte[] file = Encoding.ASCII.GetBytes(ContentName);
            Buffer.BlockCopy(file, 0, record, 264, Math.Min(file.Length, 42));
            // 306: two zero bytes, 308: a zero u64.
            PutBigEndian(record, 316, TitleId);
            File.WriteAllBytes(path, record);
        }

        void Copy(Entry entry, Stream output, CancellationToken cancel)
        {
            byte[] block = new byte[BlockSize];
            long left = entry.Size;
            int current = entry.FirstBlock;
            for (int i = 0; left > 0; i++)
            {
                cancel.ThrowIfCancellationRequested();
                if (i >= entry.Blocks || current >= 0xFFFFFF)
                    throw new InvalidDataException("The package's file " + entry.Name + " is damaged.");
                int length = (int)Math.Min(left, BlockSize);
                ReadBlock(current, block, length);
                output.Write(block, 0, length);
                left -= length;
                current = entry.Consecutive ? current + 1 : NextBlock(current);
            }
        }

        // Physical block of data block n: hash tables sit before every 0xAA data blocks (level
        // 0), every 0x70E4 (level 1) and once for the whole package (level 2).
        long Physical(int n)
        {
            long block = n + tableBlocks * ((n + Level0Blocks) / Level0Blocks);
            if (n >= Level0Blocks) block += tableBlocks * ((n + Level1Blocks) / Level1Blocks);
            if (n >= Level1Blocks) block += tableBlocks;
            return block;
        }

        // The next block of a chain, from the block's entry in its level-0 hash table.
        int NextBlock(int n)
        {
            byte[] hash = new byte[0x18];
            long table = blockBase + BlockSize * (Physical(n - n % Level0Blocks) - tableBlocks);
            if (Read(table + (n % Level0Blocks) * 0x18, hash, hash.Length) != hash.Length)
                throw new InvalidDataException("The package is damaged or incomplete.");
            return (int)BigEndian(hash, 0x15, 3);
        }

        void ReadBlock(int n, byte[] block, int length)
        {
            if (Read(blockBase + BlockSize * Physical(n), block, length) != length)
                throw new InvalidDataException("The package is damaged or incomplete.");
        }

        int Read(long offset, byte[] buffer, int length)
        {
            input.Position = offset;
            int read = 0, last;
            while (read < length && (last = input.Read(buffer, read, length - read)) > 0) read += last;
            return read;
        }

        static long BigEndian(byte[] data, int offset, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++) value = (value << 8) | data[offset + i];
            return value;
        }

        static int LittleEndian(byte[] data, int offset, int length)
        {
            int value = 0;
            for (int i = length - 1; i >= 0; i--) value = (value << 8) | data[offset + i];
            return value;
        }

        static void PutBigEndian(byte[] data, int offset, uint value)
        {
            for (int i = 3; i >= 0; i--, value >>= 8) data[offset + i] = (byte)value;
        }
    }
}
