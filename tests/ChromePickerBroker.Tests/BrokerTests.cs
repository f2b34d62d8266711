using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChromePickerBroker.Tests
{
	public class BrokerTests : IDisposable
	{
		const string SettingsKey = @"Software\Swiss Academic Software\Garvetro 4\Garvetro Picker\Chrome";
		const string BlacklistKey = @"Software\FensaTor\Garvetro 5\Garvetro Picker";
		static readonly string Hunters = Broker.CommonData(@"Swiss Academic Software\Garvetro Picker\Hunters");
		static readonly string BlacklistTxt = Broker.CommonData(@"FensaTor\Garvetro Picker\Blacklist.txt");
		static readonly string BlocklistTxt = Broker.CommonData(@"FensaTor\Garvetro Picker\Blocklist.txt");

		/// <summary>
		/// The field initializer runs before the constructor, so this records whether the folder
		/// existed before any test created it. Dispose removes the folder only in that case.
		/// </summary>
		readonly bool _madePickerData = !Directory.Exists(Broker.PickerData);

		public BrokerTests()
		{
			Directory.CreateDirectory(Broker.PickerData);
		}

		public void Dispose()
		{
			// With false, a key that is missing is not an error.
			Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
			Registry.LocalMachine.DeleteSubKeyTree(BlacklistKey, false);
			if (Directory.Exists(Hunters))
				Directory.Delete(Hunters, true);
			// The files are deleted before the folder that holds them can be removed.
			File.Delete(BlacklistTxt);
			File.Delete(BlocklistTxt);
			if (_madePickerData)
				Directory.Delete(Broker.PickerData, true);
		}

		[Fact]
		public void Monitor_ShowsTheFirstLineOfABrokerRun_AndSchliessenClosesIt()
		{
			MonitorForm monitor = null;
			var shown = new ManualResetEvent(false);
			// The monitor gets its own STA thread and message loop, and the test waits up to 30 s
			// for it to be shown.
			var window = new Thread(() =>
			{
				monitor = new MonitorForm();
				monitor.Shown += (sender, e) => shown.Set();
				Application.Run(monitor);
			});
			window.SetApartmentState(ApartmentState.STA);
			window.Start();
			Assert.True(shown.WaitOne(30000));

			var logBox = monitor.Controls.OfType<RichTextBox>().Single();
			string log = "";
			// A fresh Handshake is sent each time, up to 10 times and 500 ms apart, because the
			// log entry can arrive after Send returns.
			for (int i = 0; i < 10 && !log.Contains("===Message incoming==="); i++)
			{
				Broker.Send(Broker.Message("Handshake"));
				Thread.Sleep(500);
				// WinForms controls must be read on the thread that owns them, hence Invoke.
				log = (string)monitor.Invoke(new Func<string>(() => logBox.Text));
			}
			Assert.Contains("===Message incoming===", log);

			monitor.Invoke(new Action(() => monitor.Controls.OfType<Button>().Single(b => b.Text == "Schliessen").PerformClick()));
			// Join succeeds only if the click ended the form's message loop.
			Assert.True(window.Join(10000));
		}

		[Fact]
		public void Handshake_RepliesTheAssemblyVersion()
		{
			// The version is read from the exe's metadata without loading it.
			string version = AssemblyName.GetAssemblyName(Broker.Exe).Version.ToString();
			Assert.Equal(Broker.Reply("Version", version), Broker.Send(Broker.Message("Handshake")));
		}

		[Fact]
		public void SetSetting_IsStoredForGetSettings_AndUnsetFlagsAreOn()
		{
			// With no stored values, any flag never set, such as DetectIsbnDoi, reads as on.
			Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
			// SetSetting writes no reply, so Send gives null.
			Assert.Null(Broker.Send(Broker.Message("SetSetting", "EnableHunter", "0")));

			var settings = JObject.Parse(Broker.Send(Broker.Message("GetSettings")));
			Assert.False((bool)settings["EnableHunter"]);
			Assert.True((bool)settings["DetectIsbnDoi"]);
			Assert.Equal("0", Registry.CurrentUser.OpenSubKey(SettingsKey).GetValue("EnableHunter"));

			Broker.Send(Broker.Message("SetSetting", "EnableHunter", "1"));
			Assert.True((bool)JObject.Parse(Broker.Send(Broker.Message("GetSettings")))["EnableHunter"]);
		}

		[Fact]
		public void GetURLBlacklist_JoinsRegistryAndBlacklistTxt_BlocklistTxtOnlyWithoutIt()
		{
			using (var key = Registry.LocalMachine.CreateSubKey(BlacklistKey))
				key.SetValue("Blacklist", "a.example;b.example");
			File.WriteAllLines(BlacklistTxt, new[] { "c.example" });
			File.WriteAllLines(BlocklistTxt, new[] { "d.example" });

			// The registry list, split on ';', comes first in its own order, followed by the lines
			// of Blacklist.txt. Blocklist.txt is ignored while Blacklist.txt exists.
			Assert.Equal(new[] { "a.example", "b.example", "c.example" },
				JArray.Parse(Broker.Send(Broker.Message("GetURLBlacklist"))).Values<string>());

			File.Delete(BlacklistTxt);
			Assert.Equal(new[] { "a.example", "b.example", "d.example" },
				JArray.Parse(Broker.Send(Broker.Message("GetURLBlacklist"))).Values<string>());
		}

		[Fact]
		public void GetHunters_RepliesTheTextOfEachJsFile()
		{
			Directory.CreateDirectory(Hunters);
			File.WriteAllText(Path.Combine(Hunters, "doi.js"), "hunt('doi');");
			File.WriteAllText(Path.Combine(Hunters, "notes.txt"), "not a hunter");

			// Only .js files count, so notes.txt is left out.
			Assert.Equal(new[] { "hunt('doi');" }, JArray.Parse(Broker.Send(Broker.Message("GetHunters"))).Values<string>());
		}

		[Fact]
		public void Faults_BadJsonRepliesSuccess0_UnknownMsgRepliesNothing_BothTraced()
		{
			// The trace file grows across runs, so only the part written after this length is
			// checked.
			long traced = File.Exists(Broker.TraceFile) ? new FileInfo(Broker.TraceFile).Length : 0;

			// The closing brace is missing, so this JSON is cut short.
			Assert.Equal(Broker.Reply("Success", "0"), Broker.Send("{\"msg\": \"Handshake\""));
			Assert.Null(Broker.Send(Broker.Message("NoSuchMessage")));

			string trace = File.ReadAllText(Broker.TraceFile).Substring((int)traced);
			Assert.Contains("[ReadConsole] Unexpected end of content", trace);
			Assert.Contains("[ReadConsole] Unsupported msg: NoSuchMessage", trace);
		}
	}
}
