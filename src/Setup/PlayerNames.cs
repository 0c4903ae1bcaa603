using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bbr.Setup
{
    internal static class PlayerNames
    {
        // A gamertag's limit.
        const int MaxLength = 15;

        /// <summary>
        /// Gives a fresh config the Windows account name as its player_name, with only letters,
        /// digits and spaces kept. When nothing is left, the default name stays.
        /// </summary>
        internal static void AssignFreshConfig(string path)
        {
            string name = new string(Environment.UserName.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim();
            if (name.Length > MaxLength) name = name.Substring(0, MaxLength).TrimEnd();
            if (name.Length == 0) return;
            string text = File.ReadAllText(path);
            text = new Regex(@"(?m)^([ \t]*player_name[ \t]*=[ \t]*)""[^""\r\n]*""").Replace(text, "${1}\"" + name + "\"");
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }
    }
}
