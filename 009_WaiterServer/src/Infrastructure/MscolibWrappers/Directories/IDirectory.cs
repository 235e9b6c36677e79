/*
 * Abstracts finding a path's parent directory and a directory's subdirectories that match a search
 * pattern.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WaiterServer.Infrastructure.MscolibWrappers.Directories
{
    public interface IDirectory
    {
        DirectoryInfo GetParent(string path);
        IReadOnlyList<DirectoryInfo> GetDirectories(DirectoryInfo directory, string searchPattern);
    }
}
