using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChromePickerBroker.Tests
{
	// Runs the built ChromePickerBroker.exe as the browser does: one framed message in, one framed reply out.
	internal static class Broker
	{
		/// <summary>
		/// The broker exe is expected beside the test assembly, in the same output folder.
		/// </summary>
		internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChromePickerBroker.exe");

		// A file or folder in CommonApplicationData, under the name the broker gives it.
		internal static string CommonData(string name) =>
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), name);

		internal static readonly string PickerData = CommonData(@"FensaTor\Garvetro Picker");

		/// <summary>
		/// Each message carries a fixed version of 5.0.1. referenceId is added only when given, so
		/// otherwise the key is absent rather than null.
		/// </summary>
		internal static string Message(string msg, string field = "", string value = "", string referenceId = null)
		{
			var message = new JObject { { "msg", msg }, { "field", field }, { "value", value }, { "version", "5.0.1" } };
			if (referenceId != null)
				message.Add("referenceId", referenceId);
			return message.ToString();
		}

		// A reply as the broker's WriteResponse writes it.
		internal static string Reply(string msg, string value) => "{\"msg\": \"" + msg + "\",\"value\": \"" + value + "\"}";

		// The reply without its length prefix, or null when the broker wrote none.
		internal static string Send(string message)
		{
			// The broker runs under mono and gets the extension origin as its argument, as a
			// browser passes it.
			var start = new ProcessStartInfo("mono", "\"" + Exe + "\" chrome-extension://picker/")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			using (var process = Process.Start(start))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(message);
				var stdin = process.StandardInput.BaseStream;
				// The 4-byte length prefix is in the machine's byte order, as BitConverter writes
				// it. A 20-byte message gets 14 00 00 00 on a little-endian machine.
				stdin.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
				stdin.Write(bytes, 0, bytes.Length);
				// Closing stdin gives the broker end of input after the one message.
				stdin.Close();

				var reply = new MemoryStream();
				// Output is read to its end before WaitForExit, so a broker that fills the pipe
				// cannot block both sides.
				process.StandardOutput.BaseStream.CopyTo(reply);
				process.WaitForExit();
				byte[] output = reply.ToArray();
				if (output.Length == 0)
					return null;
				// The prefix must equal the rest of the output, which rules out a reply that is
				// cut short or written twice.
				Assert.Equal(output.Length - 4, BitConverter.ToInt32(output, 0));
				return Encoding.UTF8.GetString(output, 4, output.Length - 4);
			}
		}

		/// <summary>
		/// Polls up to 100 times, 100 ms apart, for about 10 s in all. It then tests once more, so
		/// the last state decides the result.
		/// </summary>
		internal static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}

		internal static string TraceFile => Path.Combine(PickerData, "Garvetro Chrome Picker Protocol.txt");
	}
}
