using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Brarovo.MetadataLoader.SandBox;

#pragma warning disable CA1303
#pragma warning disable CA1062

internal class Program {
    private static void Main(string[] args) {

        try {
#if TRACE
			Trace.Listeners.Add(new ConsoleTraceListener() { Filter = new EventTypeFilter(SourceLevels.All & ~SourceLevels.Error) });
			Trace.Listeners.Add(new ConsoleTraceListener(useErrorStream: true) { Filter = new EventTypeFilter(SourceLevels.Error) });
#endif

			var channelId = Environment.GetEnvironmentVariable("_SANDBOX_CHANNEL");
			if(string.IsNullOrWhiteSpace(channelId)) {
				throw new InvalidOperationException(@"Communication channel not defined");
			}

			var tyName = Environment.GetCommandLineArgs().FirstOrDefault(s => s.StartsWith("/t="))?.Substring(3)?.Trim('"');
			if(string.IsNullOrWhiteSpace(tyName)) {
				throw new ArgumentException(@"Loader type not specified");
			}

			var ty = Type.GetType(tyName) ?? throw new TypeLoadException(tyName);
			Trace.TraceInformation(@"Loader type resolved: " + ty.AssemblyQualifiedName);

			var loader = (ITypeInfoLoader)Activator.CreateInstance(ty);
			Trace.TraceInformation(@"Loader created.");

			Trace.TraceInformation(@"Establishing connection on channel: " + channelId);
			using(var pipe = new NamedPipeClientStream(channelId)) {

				pipe.Connect((int)TimeSpan.FromSeconds(10).TotalMilliseconds);

				Trace.TraceInformation(@"Connection created");

				var context = Environment.GetEnvironmentVariable("_SANDBOX_CONTEXT");

				var meta = loader.LoadInfo(context);

				var fmt = new BinaryFormatter();
				fmt.Serialize(pipe, meta);

				Trace.TraceInformation(@"Collected metadata sent to consumer.");

				pipe.WaitForPipeDrain();
			}
		} catch(Exception ex) {
			Trace.TraceError(ex.ToString());
		}
	}
}
