/*
 * Runs a loader type in a child process started from the executing assembly and returns the
 * metadata that child sends back. The loader's type name goes on the command line, and a pipe name
 * and the context go in environment variables. The parent serves a named pipe under that name and
 * deserializes one object from it. A background task cancels the wait if the child exits first.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using static System.FormattableString;

namespace Brarovo.MetadataLoader.SandBox {
	public static class SandboxRunner {

		/// <summary>
		/// These are the variable names the child reads to find its pipe and its context.
		/// </summary>
		internal static class EnvironmentNames {
			public const string ChannelId = "_SANDBOX_CHANNEL";
			public const string Context = "_SANDBOX_CONTEXT";
		}

		public static async Task<CollectedMetadata> ExecuteMetadataLoaderAsync<T>(string context) where T : class, ITypeInfoLoader, new() {
			CancellationTokenSource processMonitor;

			// A fresh GUID names the pipe, so separate runs get separate channels.
			var channelId = Guid.NewGuid().ToString();

			var si = new ProcessStartInfo() {
				FileName = Assembly.GetExecutingAssembly().Location,
				Arguments = Invariant($@"""/t={typeof(T).AssemblyQualifiedName}"""),
				UseShellExecute = false,
				CreateNoWindow = true,
				EnvironmentVariables = {
					[EnvironmentNames.ChannelId] = channelId,
					[EnvironmentNames.Context] = context,
				},
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};

			var proc = Process.Start(si);

			// If no process was started (null) or the child has already exited, the method returns
			// null.
			if(proc?.HasExited == false) {

				proc.OutputDataReceived += (_, args) => Trace.TraceInformation(args.Data);
				proc.ErrorDataReceived += (_, args) => Trace.TraceError(args.Data);

				proc.BeginOutputReadLine();
				proc.BeginErrorReadLine();

				var pipeSecurity = new PipeSecurity();
				using(var identity = WindowsIdentity.GetCurrent()) {
					pipeSecurity.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
				}
				// Grants the current user full control and denies network-logon callers.
				pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));

				using(var pipe = new NamedPipeServerStream(channelId, PipeDirection.InOut, maxNumberOfServerInstances: 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity)) {

					processMonitor = new CancellationTokenSource();

					using(var tcs = CancellationTokenSource.CreateLinkedTokenSource(processMonitor.Token)) {

						// Passing tcs.Token means this watcher never starts if the token is
						// already canceled.
						_ = Task.Run(async () => {

							await Task.Yield();

							proc.WaitForExit();

							//terminate waiting for connection
							//otherwise "WaitForConnectionAsync" is not monitored by process death, which causes dead-locks/infinite waiting
							processMonitor.Cancel();
							processMonitor.Dispose();
							proc.Dispose();

							Trace.TraceInformation(@"Sandbox closed");

						}, tcs.Token);

						try {
							// With NotOnCanceled, a canceled wait skips the continuation and
							// cancels the awaited task, which ends in the TaskCanceledException
							// handler.
							return await pipe.WaitForConnectionAsync(tcs.Token).ContinueWith(_ => {
								var fmt = new BinaryFormatter();
								// This reads exactly one object, matching the child's single
								// Serialize call.
								var meta = (CollectedMetadata)fmt.Deserialize(pipe);

								return meta;
							}, TaskContinuationOptions.NotOnCanceled);
						} catch(TaskCanceledException) {
						} catch(Exception ex) {
							Trace.TraceError($@"Error reading metadata in sandbox: {ex}");
						}
					}
				}
			}

			// Reached when no child ran, the wait was canceled, or reading failed.
			return null;
		}
	}
}
