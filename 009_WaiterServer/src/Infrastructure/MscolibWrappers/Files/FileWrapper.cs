/*
 * Forwards IFile.ReadAllText to the framework so that file reads can be substituted.
 */
using System.IO;

namespace WaiterServer.Infrastructure.MscolibWrappers.Files;

[Transient(typeof(IFile))]
public class FileWrapper : IFile
{
    string IFile.ReadAllText(string path) => File.ReadAllText(path);
}
