// Stand-in for Xamarin.Essentials SecureStorage: the values live in one file in the app's data
// folder (the folder of Environment.SpecialFolder.Personal, as on Android), one escaped
// key=value pair a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static readonly object fileLock = new object();

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "securestorage");

        /// <summary>
        /// Set by the Android head before the first use. The file keeps each key in one form
        /// only, so there is no key under a legacy hash to fall back to.
        /// </summary>
        public static bool LegacyKeyHashFallback { get; set; }

        public static Task<string> GetAsync(string key)
        {
            lock (fileLock)
            {
                return Task.FromResult(Read().TryGetValue(key, out string value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (fileLock)
            {
                var values = Read();
                values[key] = value;
                Write(values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (fileLock)
            {
                var values = Read();
                if (!values.Remove(key))
                    return false;
                Write(values);
                return true;
            }
        }

        static Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(FilePath))
                return values;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    values[Uri.UnescapeDataString(line.Substring(0, split))] = Uri.UnescapeDataString(line.Substring(split + 1));
            }
            return values;
        }

        static void Write(Dictionary<string, string> values)
        {
            File.WriteAllLines(FilePath, values.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        }
    }
}
