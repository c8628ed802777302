using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>
/// Members the launcher calls that the .NET Framework 4.8 and Mono do not have, and Polyfill does
/// not cover. Polyfill's Environment members are left out of the build, because under Mono its
/// ProcessPath names the mono binary instead of the running launcher.
/// </summary>
internal static class Compat
{
    extension(Environment)
    {
        internal static int ProcessId
        {
            get { using var process = Process.GetCurrentProcess(); return process.Id; }
        }

        // Under Mono the process is the mono binary, so the entry assembly names the launcher.
        internal static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        // The Stopwatch clock does not wrap after 24.9 days the way TickCount does.
        internal static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(double)
    {
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Path)
    {
        /// <summary>
        /// A drive path with a separator ("C:\x"), a UNC path, or a rooted Unix path. "C:x" and
        /// "\x" depend on the current drive and so are not fully qualified.
        /// </summary>
        internal static bool IsPathFullyQualified(string path)
        {
            if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/') return true;
            if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) return true;
            return Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }
    }

    extension(Array)
    {
        internal static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(string text)
    {
        internal string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0, found;
            while ((found = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(RSA rsa)
    {
        /// <summary>
        /// Reads a "PUBLIC KEY" PEM block: a SubjectPublicKeyInfo holding an RSA modulus and
        /// exponent.
        /// </summary>
        internal void ImportFromPem(string pem)
        {
            const string begin = "-----BEGIN PUBLIC KEY-----", end = "-----END PUBLIC KEY-----";
            int from = pem.IndexOf(begin, StringComparison.Ordinal), to = pem.IndexOf(end, StringComparison.Ordinal);
            if (from < 0 || to < from) throw new ArgumentException("No PUBLIC KEY block found.");
            var der = Convert.FromBase64String(pem.Substring(from + begin.Length, to - from - begin.Length));
            int at = 0;
            Der(der, ref at, 0x30); Der(der, ref at, 0x30, true);
            Der(der, ref at, 0x03); at++;
            Der(der, ref at, 0x30);
            var modulus = Der(der, ref at, 0x02, true); var exponent = Der(der, ref at, 0x02, true);
            rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(modulus), Exponent = Unsigned(exponent) });
        }
    }

    // Reads one DER header of the expected tag; skip moves past its content, else into it.
    static byte[] Der(byte[] der, ref int at, byte tag, bool skip = false)
    {
        if (at >= der.Length || der[at++] != tag) throw new CryptographicException("Invalid public key.");
        int length = der[at++];
        if (length > 0x80)
        {
            int count = length & 0x7f; length = 0;
            for (int i = 0; i < count; i++) length = length << 8 | der[at++];
        }
        if (length < 0 || at + length > der.Length) throw new CryptographicException("Invalid public key.");
        var content = new byte[length];
        Buffer.BlockCopy(der, at, content, 0, length);
        if (skip) at += length;
        return content;
    }

    static byte[] Unsigned(byte[] value) => value.Length > 1 && value[0] == 0 ? value.Skip(1).ToArray() : value;

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> placeholders = new();

    extension(TextBox box)
    {
        // Mono's TextBox draws no placeholder; the text is kept and offered to screen readers.
        internal string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var text) ? text : "";
            set { placeholders.Remove(box); placeholders.Add(box, value); box.AccessibleDescription = value; }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        // Mono's folder dialog already shows the description above the folder tree.
        internal bool UseDescriptionForTitle
        {
            get => true;
            set { }
        }
    }
}
