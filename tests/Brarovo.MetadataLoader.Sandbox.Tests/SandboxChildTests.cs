/*
 * Runs the sandbox executable under mono as a real child process. The loader type is passed as a
 * /t= argument, and the channel and context are passed as environment variables. ContextLoader
 * returns the context string it is given as metadata, so the first test checks that
 * "plugin-config" comes back over the named pipe through BinaryFormatter. The second test gives an
 * unloadable type name and expects a TypeLoadException on standard error.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using Brarovo.MetadataLoader.SandBox;
using Xunit;

namespace Brarovo.MetadataLoader.Sandbox.Tests
{
    /// <summary>
    /// BinaryFormatter needs the type marked serializable to send it over the pipe.
    /// </summary>
    [Serializable]
    public class ContextMetadata : CollectedMetadata
    {
        public string Context;
    }

    public class ContextLoader : ITypeInfoLoader
    {
        public CollectedMetadata LoadInfo(string context) => new ContextMetadata { Context = context };
    }

    // The parent side (SandboxRunner) needs WindowsIdentity.User, which Mono lacks: the test plays
    // the parent and runs the child side, Program.Main, for real.
    public class SandboxChildTests
    {
        [Fact]
        public void ChildLoadsTheTypeAndSendsItsMetadataOverThePipe()
        {
            var channelId = Guid.NewGuid().ToString();
            // The pipe server exists before the child starts, with one instance allowed, named by
            // the channel id the child receives.
            using var pipe = new NamedPipeServerStream(channelId, PipeDirection.InOut, 1);
            var child = StartChild(channelId, typeof(ContextLoader).AssemblyQualifiedName);

            pipe.WaitForConnection();
            var meta = (ContextMetadata)new BinaryFormatter().Deserialize(pipe);

            Assert.Equal("plugin-config", meta.Context);
            Assert.True(child.WaitForExit(10000));
        }

        [Fact]
        public void ChildWithUnknownLoaderTypeReportsTheErrorAndSendsNothing()
        {
            var child = StartChild(Guid.NewGuid().ToString(), "No.Such.Loader, NoSuchAssembly");
            // ReadToEnd returns once the child closes its error stream.
            var errors = child.StandardError.ReadToEnd();

            Assert.True(child.WaitForExit(10000));
            Assert.Contains("TypeLoadException", errors);
        }

        private static Process StartChild(string channelId, string loaderType)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brarovo.MetadataLoader.Sandbox.exe");
            var si = new ProcessStartInfo("mono", $"\"{exe}\" \"/t={loaderType}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            // The child reads its channel and context from these variables; the context is what
            // ContextLoader echoes back.
            si.EnvironmentVariables["_SANDBOX_CHANNEL"] = channelId;
            si.EnvironmentVariables["_SANDBOX_CONTEXT"] = "plugin-config";
            return Process.Start(si);
        }
    }
}
