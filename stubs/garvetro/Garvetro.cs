// Stand-in for Garvetro, the reference manager (a desktop program that cannot be had here), so that
// the broker's Garvetro jobs run end to end. While it runs it owns a hidden top-level window titled
// GarvetroCommunicationWindow and answers the picker pipe, one GarvetroPickerPipeData a connection,
// from a small in-memory project; projects, settings and ISBN transformers come from garvetro.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ChromePickerBroker;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PipeData = ChromePickerBroker.GarvetroBridge.GarvetroPickerPipeData;

namespace Garvetro
{
	internal static class Program
	{
		private class Reference
		{
			public string Id;
			public string Text;
			public string Format;
			public Dictionary<string, string> TitleData = new Dictionary<string, string>();
		}

		private static readonly List<Reference> _references = new List<Reference>();
		private static readonly List<List<Reference>> _importGroups = new List<List<Reference>>();
		private static JObject _data;

		[STAThread]
		static void Main()
		{
			_data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "garvetro.json")));
			string pipeName = "Garvetro4PickerPipe" + NativeMethods.GetLogonId();
			var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
			new System.Threading.Thread(() => Serve(pipe, pipeName)) { IsBackground = true }.Start();

			var window = new Form { Text = "GarvetroCommunicationWindow", ShowInTaskbar = false };
			IntPtr handle = window.Handle; // created, never shown
			Application.Run();
		}

		private static void Serve(NamedPipeServerStream pipe, string pipeName)
		{
			int size = Marshal.SizeOf(typeof(PipeData));
			while (true)
			{
				pipe.WaitForConnection();
				// the next instance keeps the pipe listening while this one answers
				var next = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
				using (pipe)
				{
					var request = new byte[size];
					for (int read = 0, n; read < size && (n = pipe.Read(request, read, size - read)) > 0; read += n) { }
					byte[] reply = new byte[size];
					object answer = Answer(FromBytes(request));
					IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(answer));
					Marshal.StructureToPtr(answer, buffer, false);
					Marshal.Copy(buffer, reply, 0, Marshal.SizeOf(answer));
					Marshal.FreeHGlobal(buffer);
					// written in two parts, as a pipe may hand over a large reply: a read returns what has arrived
					pipe.Write(reply, 0, 1024);
					pipe.Flush();
					System.Threading.Thread.Sleep(50);
					pipe.Write(reply, 1024, size - 1024);
					pipe.Flush();
				}
				pipe = next;
			}
		}

		private static PipeData FromBytes(byte[] bytes)
		{
			IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
			Marshal.Copy(bytes, 0, buffer, bytes.Length);
			var data = (PipeData)Marshal.PtrToStructure(buffer, typeof(PipeData));
			Marshal.FreeHGlobal(buffer);
			return data;
		}

		// The text the broker put in its file mapping: the win32 stand-in's shared memory object "Local\X" is /dev/shm/Local_X.
		private static string Content(PipeData request)
		{
			if (string.IsNullOrEmpty(request.FileMappingName))
				return null;
			byte[] bytes = File.ReadAllBytes("/dev/shm/" + request.FileMappingName.Replace('\\', '_').Replace('/', '_'));
			return Encoding.Unicode.GetString(bytes, 0, (int)request.FileMappingSize);
		}

		private static string Flag(bool value) => value ? "1" : "0";

		private static Reference Find(string id) => _references.FirstOrDefault(reference => reference.Id == id);

		private static bool IsInProject(string identifier) =>
			!string.IsNullOrEmpty(identifier) && _references.Any(reference => reference.Text != null && reference.Text.Contains(identifier));

		private static object Answer(PipeData request)
		{
			var reply = new PipeData { ClientId = request.ClientId, Message = request.Message, Argument = "0" };
			switch (request.Message)
			{
				case "Import":
					{
						var reference = new Reference { Id = Guid.NewGuid().ToString(), Text = Content(request), Format = request.ImportFormat };
						if (string.IsNullOrEmpty(reference.Text))
							break; // nothing to import
						_references.Add(reference);
						reply.Argument = "1";
						reply.ArgumentEx = reference.Id;
						break;
					}
				case "AddReferenceTitleData":
					{
						var reference = Find(request.ArgumentEx);
						if (reference != null)
							reference.TitleData[request.ReferenceProperty ?? ""] = Content(request);
						reply.Argument = Flag(reference != null);
						break;
					}
				case "ContainsGarvetroEntityId":
				case "ShowGarvetroEntity":
					reply.Argument = Flag(Find(request.Argument) != null);
					break;
				case "DuplicateCheck":
					reply.Argument = Flag(IsInProject(request.Argument));
					break;
				case "DuplicateCheckExtended":
					{
						var found = new JObject();
						foreach (string identifier in JArray.Parse(request.ArgumentEx).Values<string>())
							found[identifier] = IsInProject(identifier);
						reply.Argument = "1";
						reply.ArgumentEx = found.ToString(Formatting.None);
						break;
					}
				case "GetISBNTransformerCount":
					reply.Argument = _data["isbnTransformers"].Count().ToString();
					break;
				case "GetISBNTransformer":
					return _data["isbnTransformers"][int.Parse(request.Argument)].ToObject<TransformerData>();
				case "GetProjects":
					reply.Argument = "1";
					reply.ArgumentEx = _data["projects"].ToString(Formatting.None);
					break;
				case "GetGarvetroSettings":
					reply.Argument = string.Join(";", (request.Argument ?? "").Split(';').Select(name => (string)_data["settings"][name] ?? ""));
					break;
				case "CreateImportGroup":
					{
						var group = JArray.Parse(request.ArgumentEx).Values<string>().Select(Find).ToList();
						if (group.All(reference => reference != null))
						{
							_importGroups.Add(group);
							reply.Argument = "1";
						}
						break;
					}
			}
			return reply;
		}
	}
}
