using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ChromePickerBroker.Tests
{
	// Runs the Garvetro stand-in (stubs/garvetro) by its start script for the tests of one class.
	public class StandIn : IDisposable
	{
		/// <summary>
		/// The stub folder is found five levels up from the test output folder.
		/// </summary>
		static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/garvetro"));
		internal static readonly string Script = Path.Combine(Folder, "garvetro");
		internal static readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "garvetro.json")));

		public StandIn()
		{
			Process.Start(new ProcessStartInfo(Script) { UseShellExecute = false });
			Broker.WaitFor(Running);
		}

		public void Dispose() => StopAll();

		internal static bool Running() =>
			Broker.Send(Broker.Message("GetGarvetroRunningState")) == Broker.Reply("GarvetroRunningState", "true");

		internal static void StopAll()
		{
			// pkill -f matches the whole command line, so it finds the mono process running
			// Garvetro.exe.
			Process.Start("pkill", "-f \"" + Path.Combine(Folder, "bin/Garvetro.exe") + "\"").WaitForExit();
			Broker.WaitFor(() => !Running());
		}
	}
}
