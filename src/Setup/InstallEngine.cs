using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Bbr.Setup
{
    /// <summary>
    /// What an install must hold, the pinned executable check, and the text patches that
    /// PortableGame.AssetPatchVersion stands for.
    /// </summary>
    internal static class InstallEngine
    {
        /// <summary>
        /// Asset files, relative to assets, that every install holds.
        /// </summary>
        internal static readonly string[] RequiredAssets = { "default.xex" };

        // The only default.xex revision the runtime supports.
        internal const string SupportedXexSha256 = "B1BC45589CEC79E375E23FC48C122FA5902A2DFD6E3C9C765064DCD9E1A8709B";

        // Version 1: the main-menu entry for DLC reads "Download Content". The replacement is
        // padded with U+0000 to the label's length, so nothing in the file moves.
        static readonly byte[] MarketplaceLabel = Encoding.BigEndianUnicode.GetBytes("Xbox LIVE Marketplace");
        static readonly byte[] DownloadLabel = Encoding.BigEndianUnicode.GetBytes(
            "Download Content".PadRight("Xbox LIVE Marketplace".Length, '\0'));

        internal static void ValidateSupportedXex(string path)
        {
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(path))
            {
                string hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                if (hash != SupportedXexSha256)
                    throw new InvalidDataException(
                        "Unsupported Boom Boom Rocket executable revision. Your installed game has not been changed.");
            }
        }

        /// <summary>
        /// Patches every asset but default.xex in place, which stays byte for byte so that it
        /// still passes ValidateSupportedXex. A file without the label is not rewritten, so a
        /// second run changes nothing.
        /// </summary>
        internal static void PatchLabels(string assetsFolder)
        {
            foreach (string file in Directory.EnumerateFiles(assetsFolder, "*", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(file).Equals("default.xex", StringComparison.OrdinalIgnoreCase)) continue;
                byte[] data = File.ReadAllBytes(file);
                bool changed = false;
                for (int i = 0; i <= data.Length - MarketplaceLabel.Length; i++)
                {
                    int matched = 0;
                    while (matched < MarketplaceLabel.Length && data[i + matched] == MarketplaceLabel[matched]) matched++;
                    if (matched < MarketplaceLabel.Length) continue;
                    Buffer.BlockCopy(DownloadLabel, 0, data, i, DownloadLabel.Length);
                    changed = true;
                    i += MarketplaceLabel.Length - 1;
                }
                if (changed) File.WriteAllBytes(file, data);
            }
        }
    }
}
