/*
 * Abstracts reading a file's whole text from a path.
 */
namespace WaiterServer.Infrastructure.MscolibWrappers.Files;

public interface IFile
{
    string ReadAllText(string path);
}
