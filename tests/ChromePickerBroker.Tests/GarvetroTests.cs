using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ChromePickerBroker.Tests
{
	public class GarvetroTests : IDisposable
	{
		const string GarvetroKey = @"Software\FensaTor\Garvetro 6";
		readonly string _folder = Path.Combine(Path.GetTempPath(), "garvetro-test-" + Guid.NewGuid().ToString("N"));

		public GarvetroTests()
		{
			Directory.CreateDirectory(_folder);
			Registry.CurrentUser.DeleteSubKeyTree(GarvetroKey, false);
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(GarvetroKey, false);
			Directory.Delete(_folder, true);
		}

		static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}

		[Fact]
		public void GetGarvetroRunningState_IsFalseWithoutItsWindow()
		{
			Assert.Equal(Broker.Reply("GarvetroRunningState", "false"), Broker.Send(Broker.Message("GetGarvetroRunningState")));
		}

		[Fact]
		public void RunGarvetro_StartsTheRegistryPathInItsFolder_OrRepliesFalseWithoutOne()
		{
			Assert.Equal(Broker.Reply("Success", "false"), Broker.Send(Broker.Message("RunGarvetro")));

			string script = Path.Combine(_folder, "Garvetro");
			File.WriteAllText(script, "#!/bin/sh\ntouch started\n");
			Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
			using (var key = Registry.CurrentUser.CreateSubKey(GarvetroKey))
				key.SetValue("Path", script);

			Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("RunGarvetro")));
			Assert.True(WaitFor(() => File.Exists(Path.Combine(_folder, "started"))));
		}
	}
}
