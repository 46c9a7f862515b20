// Stand-in for Xamarin's Java.* bindings: the few types that src/ calls, on plain .NET.
using System;

namespace Java.Lang
{
    /// <summary>As in Xamarin, Dispose only lets go of the C# peer; the Java object lives on for whoever holds it.</summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }
}

namespace Java.Nio
{
    public class Buffer : Java.Lang.Object
    {
        internal byte[] myArray;
        internal int myPosition;

        public int Remaining() { return myArray.Length - myPosition; }
    }

    public class ByteBuffer : Buffer
    {
        public static ByteBuffer Wrap(byte[] array)
        {
            return new ByteBuffer { myArray = array };
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string myPath;

        public File(string path) { myPath = path; }

        public string AbsolutePath => myPath;
        public bool Exists() { return System.IO.Directory.Exists(myPath) || System.IO.File.Exists(myPath); }
        public override string ToString() { return myPath; }
    }
}
