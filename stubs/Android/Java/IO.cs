// Stands in for Java.IO.File (Mono.Android): a path on this machine's file system.
using System.IO;

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public File(File parent, string child)
        {
            Path = System.IO.Path.Combine(parent.Path, child);
        }

        public string Path { get; }

        public bool Exists()
        {
            return System.IO.File.Exists(Path) || Directory.Exists(Path);
        }

        // Creates the directory and any missing parents; true when it had to be created.
        public bool Mkdirs()
        {
            if (Exists())
            {
                return false;
            }
            Directory.CreateDirectory(Path);
            return true;
        }

        public override string ToString() => Path;
    }
}
