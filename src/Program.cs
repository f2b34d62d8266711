using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ChromePickerBroker
{
	public class Program
	{
		private static Version _version;
		internal static Version Version
		{
			get
			{
				if (_version == null)
				{
					_version = Assembly.GetExecutingAssembly().GetName().Version;
				}
				return _version;
			}
		}

		[STAThread]
		static void Main(string[] args)
		{
			// Without arguments the executable shows the monitor window. With any argument it acts
			// as the broker and handles one message from stdin.
			if (args == null || args.Count() == 0)
			{
				Application.Run(new MonitorForm());
			}
			else
			{
				ReadConsole();
			}
		}

		/// <summary>
		/// Handles exactly one request. The input is a 4-byte length in machine byte order followed
		/// by that many UTF-8 bytes of JSON, and replies use the same framing.
		/// </summary>
		private static void ReadConsole()
		{
			StringBuilder input = new StringBuilder();
			int length = 0;

			try
			{
				Log.WriteToMonitor("===Message incoming===", MonitorLogType.Info);
				using (var stdin = Console.OpenStandardInput())
				{
					var bytesLength = new byte[4];
					stdin.Read(bytesLength, 0, 4);// Get Length of message
					length = BitConverter.ToInt32(bytesLength, 0);
					// Negative lengths are rejected here, and the catch block answers with Success
					// "0". A length of 0 leads to an empty text that fails in JObject.Parse.
					if (length < 0)
					{
						throw new InvalidDataException("Invalid message length: " + length);
					}

					var messageBytes = new MemoryStream();
					// The chunk is capped at 4 KB so large messages are read in pieces; a short
					// stream stops the loop and parses what arrived.
					byte[] chunk = new byte[Math.Min(length, 4096)];
					int remaining = length;
					while (remaining > 0)
					{
						int read = stdin.Read(chunk, 0, Math.Min(chunk.Length, remaining));
						if (read <= 0)
						{
							break;
						}
						messageBytes.Write(chunk, 0, read);
						remaining -= read;
					}
					messageBytes.Position = 0;

					using (var streamReader = new StreamReader(messageBytes, Encoding.UTF8))
					{
						input.Append(streamReader.ReadToEnd());
						Log.WriteToMonitor($"Read message ({length.ToString()} bytes)…", MonitorLogType.Info);

						string text = input.ToString();
						Log.WriteToMonitor("Read message done.", MonitorLogType.Info);
						Log.WriteToMonitor("Anaylse message…", MonitorLogType.Info);
						JToken jMessage = JObject.Parse(text);
						// field, msg, value and version are required. A missing one makes
						// Value<string> throw, which ends in the error reply. referenceId is
						// optional.
						string fieldName = jMessage.SelectToken("field").Value<string>();
						string messageName = jMessage.SelectToken("msg").Value<string>();
						string value = jMessage.SelectToken("value").Value<string>();
						string referenceId = "";
						if (jMessage.SelectToken("referenceId") != null)
						{
							referenceId = jMessage.SelectToken("referenceId").Value<string>();
						}
						string pickerVersion = jMessage.SelectToken("version").Value<string>();

						Log.WriteToMonitor("Msg: " + messageName, MonitorLogType.Picker);
						Log.WriteToMonitor("Field: " + fieldName, MonitorLogType.Picker);
						if (!string.IsNullOrEmpty(value) && value.Length > 20)
						{
							Log.WriteToMonitor("Value: " + value.Substring(0, 20) + "…", MonitorLogType.Picker);
						}
						else
						{
							Log.WriteToMonitor("Value: " + value, MonitorLogType.Picker);
						}
						// Must happen before any bridge call so that every pipe request carries
						// the picker's version.
						GarvetroBridge.Identifier = pickerVersion;

						Log.WriteToMonitor("Version: " + pickerVersion, MonitorLogType.Picker);
						Log.WriteToMonitor("Anaylse message done.", MonitorLogType.Info);

						string responseText = "";

						switch (messageName)
						{
							case "CreateNewReference":
								{
									bool success = GarvetroBridge.CreateNewReference(value, fieldName);
									responseText = success.ToString().ToLowerInvariant();
									WriteResponse("Success", responseText);
									break;
								}
							case "ContainsGarvetroEntityId":
								{
									responseText = GarvetroBridge.ContainsGarvetroEntityId(value).ToString().ToLowerInvariant();
									// The reply name is GarvetroRunningState here too, but the
									// value is the lookup result.
									WriteResponse("GarvetroRunningState", responseText);
									break;
								}
							case "GetGarvetroRunningState":
								{
									responseText = GarvetroBridge.GarvetroIsRunning.ToString().ToLowerInvariant();
									WriteResponse("GarvetroRunningState", responseText);
									break;
								}
							case "GetHunters":
								{
									string huntersPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Swiss Academic Software\Garvetro Picker\Hunters");
									List<string> hunters = new List<string>();

									// Replies with the full text of every script. A missing folder
									// throws and ends in the error reply.
									foreach (string file in Directory.GetFiles(huntersPath, "*.js"))
									{
										hunters.Add(File.ReadAllText(file));
									}
									responseText = JArray.FromObject(hunters).ToString();
									WriteJSONResponse(responseText);
									responseText = $"{hunters.Count} Hunters";
									break;
								}

							case "GetIsbnTransformers":
								{
									List<TransformerData> favorites = GarvetroBridge.GetISBNTransformerFavorites();
									responseText = JArray.FromObject(favorites).ToString();
									WriteJSONResponse(responseText);
									responseText = $"{favorites.Count} Transformers";
									break;
								}
							case "GetProjects":
								{
									responseText = GarvetroBridge.GetProjects();
									WriteJSONResponse(responseText);
									break;
								}
							case "GetGarvetroSettings":
								{
									responseText = GarvetroBridge.GetGarvetroSettings(value);
									WriteResponse("GetGarvetroSettings", responseText);

									break;
								}


							case "GetURLBlacklist":
								{
									List<string> urlBlacklist = GarvetroBridge.GetUrlBlacklist();
									responseText = JArray.FromObject(urlBlacklist).ToString();
									WriteJSONResponse(responseText);
									if (urlBlacklist.Count == 0)
									{
										responseText = string.Empty;
									}
									break;
								}
							case "GetSettings":
								{
									var pickerSettings = new
									{
										DetectIsbnDoi = PickerSettings.DetectIsbnDoi,
										EnableHunter = PickerSettings.EnableHunter,
										ShowImportMsgBox = PickerSettings.ShowImportMsgBox,
										EnableTrace = PickerSettings.EnableTrace
									};
									Log.WriteToMonitor("DetectIsbnDoi: " + pickerSettings.DetectIsbnDoi.ToString(), MonitorLogType.Info);
									Log.WriteToMonitor("EnableHunter: " + pickerSettings.EnableHunter.ToString(), MonitorLogType.Info);
									Log.WriteToMonitor("ShowImportMsgBox: " + pickerSettings.ShowImportMsgBox.ToString(), MonitorLogType.Info);
									WriteJSONResponse(JObject.FromObject(pickerSettings).ToString());
									break;
								}
							case "Handshake":
								{
									// Program.Version is the assembly version, which may differ
									// from GarvetroBridge.Version read from the file version.
									responseText = Version.ToString();
									WriteResponse("Version", responseText);
									break;
								}
							case "IsIdentifierAlreadyInProject":
								{
									responseText = GarvetroBridge.IsIdentifierAlreadyInProject(value).ToString().ToLowerInvariant();
									WriteResponse("GarvetroRunningState", responseText);
									break;
								}
							case "IsIdentifierAlreadyInProjectExtended":
								{
									Log.WriteToMonitor("1", MonitorLogType.Info);
									if (GarvetroBridge.GarvetroIsRunning)
									{
										responseText = GarvetroBridge.IsIdentifierAlreadyInProjectExtended(value);
									}
									else
									{
										WriteResponse("GarvetroRunningState", "0");
									}
									if (string.IsNullOrEmpty(responseText))
									{
										WriteResponse("value", "0");
									}
									else
									{
										WriteJSONResponse(responseText);
									}
									Log.WriteToMonitor(responseText, MonitorLogType.Info);
									break;
								}

							case "SendImport":
								{
									bool success = GarvetroBridge.SendImport(value, fieldName);
									responseText = success.ToString().ToLowerInvariant();
									WriteResponse("Success", responseText);
									break;
								}

							case "SendImportEx":
								{
									var result = GarvetroBridge.SendImportEx(value, fieldName);
									WriteJSONResponse(new JObject { { "result", result.Argument }, { "referenceId", result.ArgumentEx } }.ToString());
									break;
								}

							case "SendHunterImport":
								{
									bool success = GarvetroBridge.SendHunterImport(value);
									responseText = success.ToString().ToLowerInvariant();
									WriteResponse("Success", responseText);
									break;
								}

							case "SendTitleData":
								{
									string result = GarvetroBridge.SendTitleData(value, fieldName, referenceId);
									responseText = result.ToLowerInvariant();
									WriteResponse("Success", responseText);
									break;
								}
							case "CreateImportGroup":
								{
									bool success = GarvetroBridge.CreateImportGroup(value);
									responseText = success.ToString().ToLowerInvariant();
									WriteResponse("Success", responseText);
									break;
								}

							case "SetSetting":
								{
									// Only "1" turns a setting on, and any other value turns it
									// off. Unknown field names are ignored, and no reply is
									// written for SetSetting.
									switch (fieldName)
									{
										case "DetectIsbnDoi":
											{
												PickerSettings.DetectIsbnDoi = value == "1";
												break;
											}
										case "EnableHunter":
											{
												PickerSettings.EnableHunter = value == "1";
												break;
											}
										case "ShowImportMsgBox":
											{
												PickerSettings.ShowImportMsgBox = value == "1";
												break;
											}
										case "EnableTrace":
											{
												PickerSettings.EnableTrace = value == "1";
												break;
											}
									}
									break;
								}
							case "ShowGarvetroEntity":
								{
									bool success = GarvetroBridge.ShowGarvetroEntity(value);
									responseText = success.ToString().ToLowerInvariant();
									WriteResponse("Success", responseText);
									break;
								}

							case "RunGarvetro":
								{
									bool success = GarvetroBridge.RunGarvetro();
									responseText = success.ToString().ToLowerInvariant();
									WriteResponse("Success", responseText);
									break;
								}
							default:
								{
									// Unknown messages get no reply and no broker log line; the
									// finally block still runs.
									Log.Write("Unsupported msg: " + messageName, "ReadConsole");
									return;
								}
						}
						Log.WriteToMonitor(responseText, MonitorLogType.Broker);
						input.Clear();
					}

				}
			}
			catch (Exception ex)
			{
				// Any failure answers with a Success "0" reply, so the caller still receives a
				// response.
				WriteResponse("Success", "0");
				Log.Write(ex.Message, "ReadConsole");
				Log.WriteToMonitor(input.ToString(), MonitorLogType.Error);
				Log.WriteToMonitor("Length: " + length, MonitorLogType.Error);
			}
			finally
			{
				Log.WriteToMonitor("End", MonitorLogType.Info);
				Log.FlushLogsMonitor();
			}
		}

		/// <summary>
		/// Builds {"msg": ...,"value": ...}. JsonConvert.ToString adds the quotes and escapes both
		/// strings.
		/// </summary>
		private static void WriteResponse(string msg, string val)
		{
			string responseText = "{\"msg\": " + JsonConvert.ToString(msg);
			responseText += ",\"value\": " + JsonConvert.ToString(val) + "}";
			WriteJSONResponse(responseText);
		}

		private static void WriteJSONResponse(string response)
		{
			byte[] bytes = UTF8Encoding.UTF8.GetBytes(response);

			Stream os = Console.OpenStandardOutput();
			// The prefix is the UTF-8 byte count, not the character count, so "é" is sent as
			// length 2. Flush pushes the message out before the process exits.
			os.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
			os.Write(bytes, 0, bytes.Length);
			os.Flush();
		}

		private static void WriteJSONResponse2(string response)
		{
			WriteJSONResponse(response);
		}
	}
}
