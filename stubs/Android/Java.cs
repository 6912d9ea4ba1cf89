// Stand-in for the Java types of Mono.Android that 002 uses: the object and exception bases, files
// and readers (over .NET streams), the device locale and UUIDs.
using System;
using System.Globalization;
using System.IO;

namespace Java.Lang
{
    /// <summary>
    /// The base of every Android object. The stand-in's objects have no Java peer to release, so
    /// disposing only lets a subclass let go of what it holds.
    /// </summary>
    public class Object : global::Android.Runtime.IJavaObject
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            FilePath = path;
        }

        internal string FilePath { get; }

        /// <summary>
        /// Sets or clears the owner's read permission, as Java's setReadable(readable) does;
        /// false when there is no such file.
        /// </summary>
        public bool SetReadable(bool readable)
        {
            if (!System.IO.File.Exists(FilePath))
                return false;
            if (OperatingSystem.IsWindows())
                return true;
            UnixFileMode mode = System.IO.File.GetUnixFileMode(FilePath);
            System.IO.File.SetUnixFileMode(FilePath, readable ? mode | UnixFileMode.UserRead : mode & ~UnixFileMode.UserRead);
            return true;
        }
    }

    public abstract class Reader : Java.Lang.Object
    {
        internal abstract TextReader Text { get; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Text.Dispose();
        }
    }

    public class InputStreamReader : Reader
    {
        readonly StreamReader reader;

        public InputStreamReader(Stream stream)
        {
            reader = new StreamReader(stream);
        }

        internal override TextReader Text => reader;
    }

    public class BufferedReader : Reader
    {
        readonly Reader source;

        public BufferedReader(Reader source)
        {
            this.source = source;
        }

        internal override TextReader Text => source.Text;

        /// <summary>
        /// The next line without its ending (\n, \r or \r\n); null at the end.
        /// </summary>
        public string ReadLine()
        {
            return Text.ReadLine();
        }
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        readonly string name;

        Locale(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The device's language is this machine's culture, named as Java names it ("en_US");
        /// a machine without one is an en_US device.
        /// </summary>
        public static Locale Default
        {
            get
            {
                string culture = CultureInfo.CurrentCulture.Name;
                return new Locale(string.IsNullOrEmpty(culture) ? "en_US" : culture.Replace('-', '_'));
            }
        }

        public override string ToString()
        {
            return name;
        }
    }

    public sealed class UUID : Java.Lang.Object
    {
        readonly long mostSignificant, leastSignificant;

        public UUID(long mostSigBits, long leastSigBits)
        {
            mostSignificant = mostSigBits;
            leastSignificant = leastSigBits;
        }

        /// <summary>
        /// The 128 bits as Java writes them: 8-4-4-4-12 lower-case hex digits.
        /// </summary>
        public override string ToString()
        {
            string hex = mostSignificant.ToString("x16") + leastSignificant.ToString("x16");
            return $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20)}";
        }
    }
}
