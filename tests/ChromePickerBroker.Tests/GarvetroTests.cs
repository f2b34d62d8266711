using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ChromePickerBroker.Tests
{
	public class GarvetroTests : IDisposable
	{
		const string GarvetroKey = @"Software\FensaTor\Garvetro 6";
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own folder.
		/// </summary>
		readonly string _folder = Path.Combine(Path.GetTempPath(), "garvetro-test-" + Guid.NewGuid().ToString("N"));

		public GarvetroTests()
		{
			Directory.CreateDirectory(_folder);
			// With no Path value, RunGarvetro has nothing to start.
			Registry.CurrentUser.DeleteSubKeyTree(GarvetroKey, false);
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(GarvetroKey, false);
			Directory.Delete(_folder, true);
		}

		[Fact]
		public void GetGarvetroRunningState_IsFalseUntilRunGarvetroStartsTheStandIn()
		{
			Assert.Equal(Broker.Reply("GarvetroRunningState", "false"), Broker.Send(Broker.Message("GetGarvetroRunningState")));

			using (var key = Registry.CurrentUser.CreateSubKey(GarvetroKey))
				key.SetValue("Path", StandIn.Script);
			try
			{
				Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("RunGarvetro")));
				Assert.True(Broker.WaitFor(StandIn.Running));
			}
			finally
			{
				StandIn.StopAll();
			}
		}

		[Fact]
		public void RunGarvetro_StartsTheRegistryPathInItsFolder_OrRepliesFalseWithoutOne()
		{
			Assert.Equal(Broker.Reply("Success", "false"), Broker.Send(Broker.Message("RunGarvetro")));

			string script = Path.Combine(_folder, "start");
			// The script creates "started" in its working directory. That file appearing in
			// _folder shows the broker ran the script in the script's own folder.
			File.WriteAllText(script, "#!/bin/sh\ntouch started\n");
			Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
			using (var key = Registry.CurrentUser.CreateSubKey(GarvetroKey))
				key.SetValue("Path", script);

			Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("RunGarvetro")));
			Assert.True(Broker.WaitFor(() => File.Exists(Path.Combine(_folder, "started"))));
		}
	}
}
