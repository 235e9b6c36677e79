/*
 * Thin pass-throughs to the framework's directory calls, so they can be replaced through
 * IDirectory; subdirectories are returned copied into a list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WaiterServer.Infrastructure.MscolibWrappers.Directories
{
    [Transient(typeof(IDirectory))]
    public class DirectoryWrapper : IDirectory
    {
        public DirectoryInfo GetParent(string path)
        {
            return Directory.GetParent(path);
        }

        public IReadOnlyList<DirectoryInfo> GetDirectories(DirectoryInfo directory, string searchPattern)
        {
            return directory.GetDirectories(searchPattern).ToList();
        }
    }
}
