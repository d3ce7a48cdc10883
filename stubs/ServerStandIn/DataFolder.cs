// Part of the server stand-in (stubs/ServerStandIn): the folder it serves.
using System.IO;

namespace ServerStandIn
{
    /// <summary>
    /// The folder whose files the server hands out.
    /// </summary>
    public class DataFolder
    {
        public DataFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Combine(params string[] parts) => System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));
    }
}
