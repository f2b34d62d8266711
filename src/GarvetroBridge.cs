/*
 * Lets this process exchange requests with a separate desktop application over a named pipe that
 * is specific to the logon session. Each request is a fixed-layout Unicode structure that is
 * marshalled to bytes, written whole, and answered by a structure of the same or another layout.
 * The request methods first check that a window titled "GarvetroCommunicationWindow" exists. They
 * then fill a GarvetroPickerPipeData with an action name and arguments and pass it down through
 * SendPipeData or SendPipeDataSync to SendData, which moves bulky text through a named
 * shared-memory section before the pipe exchange. The file also locates and starts the
 * application's executable, gathers a URL block list, and derives the client identifier from the
 * assembly's file version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace ChromePickerBroker
{
    /// <summary>
    /// Reply layout read by SendPipeDataSync&lt;TransformerData&gt;. The first Marshal.SizeOf bytes
    /// of a reply are reinterpreted as these five fixed-width UTF-16 fields (37 + 4 × 256
    /// characters, 2122 bytes), so field order and SizeConst values must match what the sender
    /// writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal class TransformerData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 37)]
        public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Username;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Password;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Group;
    }

    [ComVisible(false)]
    public static class GarvetroBridge
    {
        /// <summary>
        /// Cached pipe path, filled on first use by GarvetroPipeName.
        /// </summary>
        private static string _garvetroPipeName;
        /// <summary>
        /// Queried anew on each access through FindWindow, matching the window title only because
        /// the class name is null. The request methods below check it first and return their
        /// failure value without touching the pipe when no such window exists.
        /// </summary>
        internal static bool GarvetroIsRunning
        {
            get { return (NativeMethods.FindWindow(null, "GarvetroCommunicationWindow") != IntPtr.Zero); }
        }

        /// <summary>
        /// Built once and cached: the fixed pipe path gets the value of NativeMethods.GetLogonId
        /// appended, so each logon session addresses its own pipe. CreateFile opens it with
        /// OPEN_EXISTING, so the server end must already exist.
        /// </summary>
        private static string GarvetroPipeName
        {
            get
            {
                if (string.IsNullOrEmpty(_garvetroPipeName))
                    _garvetroPipeName = "\\\\.\\pipe\\Garvetro4PickerPipe" + NativeMethods.GetLogonId();
                return _garvetroPipeName;
            }
        }
        /// <summary>
        /// Wire format for requests and most replies. With CharSet.Unicode each ByValTStr field is
        /// a fixed run of UTF-16 characters, so the structure marshals to 6 × 512 bytes, plus 4 for
        /// FileMappingSize, plus 131072 for ArgumentEx, which is 134148 bytes. Every request writes
        /// that many bytes and the reply buffer has the same size, so changing a SizeConst or the
        /// field order changes the protocol.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class GarvetroPickerPipeData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Argument;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ClientId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string FileMappingName;
            /// <summary>
            /// Byte count of the text SendData placed in the shared section, two bytes per
            /// character; it stays 0 when the request carries no content.
            /// </summary>
            public uint FileMappingSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ImportFormat;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Message;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ReferenceProperty;
            /// <summary>
            /// Large field for bulky arguments and replies, such as the text GetProjects returns or
            /// the reference IDs sent by CreateImportGroup.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65536)]
            public string ArgumentEx;
        }

        /// <summary>
        /// Only member names travel, because requests put action.ToString() into Message. Renaming
        /// a member therefore changes what the receiver sees, while the numeric values are never
        /// sent.
        /// </summary>
        private enum PickerActionType
        {
            AddReferenceTitleData = 0,
            AddRSSFeed = 1,
            ContainsGarvetroEntityId = 2,
            Import = 3,
            DuplicateCheck = 4,
            DuplicateCheckExtended = 5,
            GetHunters = 6,
            GetISBNTransformer = 7,
            GetISBNTransformerCount = 8,
            GetProjects = 9,
            GetGarvetroSettings = 10,
            ShowGarvetroEntity = 11,
            ShowGarvetroEntityByIndentifier = 12,
            CreateImportGroup = 13
        }

        /// <summary>
        /// Sends the same request as SendImport: the content goes through SendData's shared
        /// section. The result is true only when the reply's Argument is "1", and false when the
        /// window is absent or the exchange fails.
        /// </summary>
        internal static bool CreateNewReference(string content, string format)
        {
            if (GarvetroIsRunning)
            {
                return SendPipeData(new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.Import.ToString(),
                    ImportFormat = format
                }, content);
            }

            return false;
        }
        internal static bool ContainsGarvetroEntityId(string identifier)
        {
            if (GarvetroIsRunning)
            {
                var data = new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.ContainsGarvetroEntityId.ToString(),
                    Argument = identifier
                };
                // A single argument binds to the pipe-level overload, so no shared section is
                // created. A null reply from a failed exchange is not equal to "1" and yields
                // false.
                var result = SendPipeDataSync<GarvetroPickerPipeData>(data);
                return result?.Argument == "1";
            }
            return false;
        }

        /// <summary>
        /// Collects entries with the registry first: the machine-wide Blacklist value split on ';'.
        /// Then it adds the lines of Blacklist.txt, or of Blocklist.txt only when Blacklist.txt is
        /// absent. Empty segments are kept, so "a.com;;b.com;" yields four entries, two of them
        /// empty. An exception stops collection and is logged, and the entries gathered so far are
        /// still returned.
        /// </summary>
        internal static List<string> GetUrlBlacklist()
        {
            List<string> blacklist = new List<string>();

            try
            {
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey
                    (@"Software\FensaTor\Garvetro 5\Garvetro Picker\");
                if (key != null)
                {
                    object data = key.GetValue("Blacklist");
                    if (data != null)
                    {
                        blacklist.AddRange(data.ToString().Split(';'));
                    }
                }

                if (File.Exists(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"FensaTor\Garvetro Picker\Blacklist.txt")))
                {
                    blacklist.AddRange(File.ReadAllLines(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"FensaTor\Garvetro Picker\Blacklist.txt")));
                }
                else if (File.Exists(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"FensaTor\Garvetro Picker\Blocklist.txt")))
                {
                    blacklist.AddRange(File.ReadAllLines(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"FensaTor\Garvetro Picker\Blocklist.txt")));
                }

                // Each entry is only queued here; the monitor receives it when
                // Log.FlushLogsMonitor runs.
                foreach (var item in blacklist)
                {
                    Log.WriteToMonitor("Blacklist: " + item, MonitorLogType.Info);
                }

            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }

            return blacklist;
        }

        /// <summary>
        /// Tries sources in a fixed order and stops at the first that names an existing file. First
        /// comes the executable of the single running process with that name (none or several skips
        /// this step), then the Path value under the current user's key, then the open command of
        /// the .ctv6, .ctv5 and .ctv4 associations. Any exception ends the search. The last value
        /// read into garvetroPath is returned, so a candidate rejected by File.Exists can still
        /// come back; the result is empty only when no source supplied one.
        /// </summary>
        internal static string GetGarvetroPath()
        {
            var garvetroPath = string.Empty;

            try
            {
                var processes = System.Diagnostics.Process.GetProcessesByName("Garvetro");
                if (processes != null && processes.Length == 1)
                {
                    return processes[0].MainModule.FileName;
                }

                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\FensaTor\Garvetro 6");
                if (key != null)
                {
                    garvetroPath = key.GetValue("Path").ToString();
                    if (File.Exists(garvetroPath))
                    {
                        return garvetroPath;
                    }
                }

                if (Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(".ctv6") != null)
                {
                    garvetroPath = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Garvetro.ctv6\shell\open\command")
                        .GetValue(string.Empty).ToString();
                    // Turns a command such as "C:\App\app.exe" "%1" into C:\App\app.exe. Quotes
                    // are removed first, then the %1 placeholder, and Trim drops the space left
                    // behind; the .ctv5 and .ctv4 branches clean their commands the same way.
                    garvetroPath = garvetroPath.Replace("\"", string.Empty);
                    garvetroPath = garvetroPath.Replace("%1", string.Empty).Trim();
                    if (File.Exists(garvetroPath)) { return garvetroPath; }
                }

                if (Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(".ctv5") != null)
                {
                    garvetroPath = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Garvetro.ctv5\shell\open\command")
                        .GetValue(string.Empty).ToString();
                    garvetroPath = garvetroPath.Replace("\"", string.Empty);
                    garvetroPath = garvetroPath.Replace("%1", string.Empty).Trim();
                    if (File.Exists(garvetroPath)) { return garvetroPath; }
                }

                if (Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(".ctv4") != null)
                {
                    garvetroPath = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Garvetro.ctv4\shell\open\command")
                        .GetValue(string.Empty).ToString();
                    garvetroPath = garvetroPath.Replace("\"", string.Empty);
                    garvetroPath = garvetroPath.Replace("%1", string.Empty).Trim();
                    if (File.Exists(garvetroPath)) { return garvetroPath; }
                }
            }
            catch { /* Ignore... */}

            return garvetroPath;
        }

        /// <summary>
        /// Works in two phases. One GetISBNTransformerCount request returns the count as text in
        /// Argument, then one GetISBNTransformer request per index 0..count-1 returns a reply read
        /// as TransformerData. Failed replies come back null and are skipped, so with a count of
        /// "3" and one failed call the list holds two items. Returns null when the window is absent
        /// or the count reply is empty.
        /// </summary>
        internal static List<TransformerData> GetISBNTransformerFavorites()
        {
            if (GarvetroIsRunning)
            {
                var count = SendPipeDataSync<GarvetroPickerPipeData>(PickerActionType.GetISBNTransformerCount);

                if (string.IsNullOrEmpty(count?.Argument))
                    return null; // Result reserviert fuer Anzahl

                var result = new List<TransformerData>();
                // Convert.ToInt32 is evaluated on every loop test. A non-numeric count throws
                // FormatException, which this method does not catch.
                for (int i = 0; i < System.Convert.ToInt32(count.Argument); i++)
                {
                    var item = SendPipeDataSync<TransformerData>(new GarvetroPickerPipeData
                    {
                        ClientId = Identifier,
                        Message = PickerActionType.GetISBNTransformer.ToString(),
                        Argument = i.ToString()
                    });

                    if (item == null)
                        continue;

                    result.Add(item);
                }

                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns the reply's ArgumentEx text, falling back to "[]" when the window is absent or
        /// no reply structure arrives, so callers receive text instead of null.
        /// </summary>
        internal static string GetProjects()
        {
            if (GarvetroIsRunning)
            {
                var result = SendPipeDataSync<GarvetroPickerPipeData>(PickerActionType.GetProjects);

                return result?.ArgumentEx ?? "[]";
            }
            else
                return "[]";
        }

        /// <summary>
        /// The requested setting names go in Argument and the answer comes back in Argument; null
        /// means the window is absent or the exchange failed.
        /// </summary>
        internal static string GetGarvetroSettings(string settingnames)
        {
            if (GarvetroIsRunning)
            {
                var data = new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.GetGarvetroSettings.ToString(),
                    Argument = settingnames
                };
                var result = SendPipeDataSync<GarvetroPickerPipeData>(data);
                return result?.Argument;
            }

            return null;
        }

        /// <summary>
        /// Returns true as soon as ProcessUtility.Start returns without throwing for the path from
        /// GetGarvetroPath; this method does not check GarvetroIsRunning afterwards. An empty path
        /// gives false, and an exception is logged and also gives false.
        /// </summary>
        internal static Boolean RunGarvetro()
        {
            try
            {
                var garvetroPath = GetGarvetroPath();

                Log.WriteToMonitor("Garvetro-Path: " + garvetroPath, MonitorLogType.Info);

                if (String.IsNullOrEmpty(garvetroPath))
                    return false;

                ProcessUtility.Start(garvetroPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The IDs travel in ArgumentEx, which holds far more text than the 256-character fields; a
        /// reply Argument of "1" means success.
        /// </summary>
        internal static bool CreateImportGroup(string referenceIds)
        {
            if (GarvetroIsRunning)
            {
                var data = new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.CreateImportGroup.ToString(),
                    ArgumentEx = referenceIds
                };
                var result = SendPipeDataSync<GarvetroPickerPipeData>(data);
                return result?.Argument == "1";
            }
            return false;
        }

        /// <summary>
        /// Opens the client end of the pipe with no sharing, OPEN_EXISTING and
        /// FILE_FLAG_OVERLAPPED, using the caller's access mask. When no server instance exists the
        /// handle is invalid, the method returns null, and SendPipeDataSync turns that into a
        /// default result.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        internal static SafeFileHandle CreateFile(uint access)
        {
            SafeFileHandle hPipe = NativeMethods.CreateFile(GarvetroPipeName, access, 0, IntPtr.Zero, NativeMethods.OPEN_EXISTING, NativeMethods.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (hPipe.IsInvalid)
            {
                hPipe.Close();
                hPipe.Dispose();
                return null;
            }
            return hPipe;
        }

        /// <summary>
        /// Chooses the transport for content. Without content the request goes straight to the
        /// pipe. Otherwise the text is copied as UTF-16 into a pagefile-backed section named
        /// Local\GarvetroPickerFileMapping, and that name and byte size go into the request. The
        /// section stays mapped until the reply has been read, so the receiver has to copy the text
        /// before answering. A failed CreateFileMapping or MapViewOfFile returns default(T) without
        /// sending anything.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static T SendData<T>(GarvetroPickerPipeData data, string content)
        {
            if (string.IsNullOrEmpty(content))
                return SendPipeDataSync<T>(data);

            var hMapFile = IntPtr.Zero;
            var mapView = IntPtr.Zero;

            try
            {
                var fileMappingName = "Local\\GarvetroPickerFileMapping";
                // Uses two bytes per UTF-16 character: 3 characters give 6 bytes, a section of 7
                // bytes and a view of 6 bytes. Marshal.Copy then writes exactly those 6 bytes,
                // with no terminator.
                var fileMappingSize = 2 * content.Length;
                hMapFile =
                    NativeMethods.CreateFileMapping(new IntPtr(-1), IntPtr.Zero,
                        NativeMethods.FileProtection.ReadWrite, 0,
                        (uint)(fileMappingSize + 1), fileMappingName);

                if (hMapFile == IntPtr.Zero)
                    return default(T);

                mapView = NativeMethods.MapViewOfFile(
                    hMapFile,
                    NativeMethods.FileMapAccess.FileMapAllAccess,
                    0,
                    0,
                    fileMappingSize);

                 if(mapView == IntPtr.Zero)
                    return default(T);
                 
                Marshal.Copy(content.ToCharArray(), 0, mapView, content.Length);

                data.FileMappingName = fileMappingName;
                data.FileMappingSize = (uint)fileMappingSize;

                T result = SendPipeDataSync<T>(data);

                // The handles are released here and the pointers zeroed so the finally block,
                // which also runs on early returns and exceptions, does not release them a second
                // time.
                if (mapView != IntPtr.Zero)
                {
                    NativeMethods.UnmapViewOfFile(mapView);
                    mapView = IntPtr.Zero;
                }
                if (hMapFile != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(hMapFile);
                    hMapFile = IntPtr.Zero;
                }

                return result;
            }
            finally
            {
                if (mapView != IntPtr.Zero)
                {
                    NativeMethods.UnmapViewOfFile(mapView);
                    mapView = IntPtr.Zero;
                }
                if (hMapFile != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(hMapFile);
                    hMapFile = IntPtr.Zero;
                }
            }

        }

        /// <summary>
        /// Builds a request holding just the action name and routes it through the content-aware
        /// overload, which sets ClientId.
        /// </summary>
        private static T SendPipeDataSync<T>(PickerActionType action, string content = null)
        {
            return SendPipeDataSync<T>(new GarvetroPickerPipeData { Message = action.ToString() }, content);
        }

        /// <summary>
        /// Sets ClientId and delegates to SendData. Calls with a single argument bind to the pipe
        /// overload below instead, because C# prefers the candidate that needs no default argument,
        /// so those callers set ClientId themselves.
        /// </summary>
        private static T SendPipeDataSync<T>(GarvetroPickerPipeData data, string content = null)
        {
            data.ClientId = Identifier;
            return SendData<T>(data, content);
        }


        /// <summary>
        /// Performs one synchronous request and reply on a fresh pipe connection. The request is
        /// marshalled to its full 134148-byte image and written, then bytes are read until
        /// Marshal.SizeOf(T) have arrived or the stream ends. The buffer is sized like the request,
        /// so a smaller reply type such as TransformerData (2122 bytes) fills only its start, and a
        /// short reply leaves zeros that marshal as empty strings. Exceptions are logged and
        /// default(T) is returned, which is null for these class types.
        /// </summary>
        private static T SendPipeDataSync<T>(GarvetroPickerPipeData pipeData)
        {
            try
            {
                var fileHandle = CreateFile(7);
                if (fileHandle == null)
                    return default(T);

                T result;

                //create a pipe from the handle
                using (FileStream pipeStream = new FileStream(fileHandle, FileAccess.ReadWrite,
                    Marshal.SizeOf(typeof(GarvetroPickerPipeData)), false))
                {
                    //move our data to an IntPtr
                    var intPtrSize = Marshal.SizeOf<GarvetroPickerPipeData>(pipeData);

                    IntPtr buffer = Marshal.AllocHGlobal(intPtrSize);

                    var handle = GCHandle.Alloc(buffer);
                    // fDeleteOld is false because the memory was just allocated and holds no
                    // earlier structure to free.
                    Marshal.StructureToPtr(pipeData, buffer, false);

                    //move our data to a byte[] so we can transmit it over the stream
                    byte[] buf = new byte[intPtrSize];
                    Marshal.Copy(buffer, buf, 0, buf.Length);
                    handle.Free();
                    Marshal.FreeHGlobal(buffer);

                    // Write text using BinaryWriter to pipe
                    BinaryWriter binWriter = new BinaryWriter(pipeStream);
                    binWriter.Write(buf, 0, intPtrSize);
                    var msgData = new byte[intPtrSize];
                    int received = 0, count;
                    // Read may return fewer bytes than requested, so the loop keeps appending at
                    // offset received until the reply type's size is reached or Read returns 0.
                    while (received < Marshal.SizeOf(typeof(T)) && (count = pipeStream.Read(msgData, received, intPtrSize - received)) > 0)
                        received += count;

                    //move the received data to an data structure
                    var mem = Marshal.AllocHGlobal(msgData.Length);

                    Marshal.Copy(msgData, 0, mem, msgData.Length);
                    // Only T's layout is read from the start of the copied buffer; any bytes past
                    // Marshal.SizeOf(T) are ignored.
                    result = (T)Marshal.PtrToStructure(mem, typeof(T));
                    Marshal.FreeHGlobal(mem);
                    // Closing the writer also closes pipeStream and its handle, so each connection
                    // carries exactly one exchange.
                    binWriter.Close();
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }
            return default(T);
        }

        /// <summary>
        /// These overloads build a request from an action and pass it, with optional content, to
        /// the flag-returning overload.
        /// </summary>
        private static bool SendPipeData(PickerActionType action, string content = null, string referenceProperty = null)
        {
            return SendPipeData(new GarvetroPickerPipeData
            {
                ClientId = Identifier,
                Message = action.ToString(),
                ReferenceProperty = referenceProperty
            }, content);
        }

        private static bool SendPipeData(PickerActionType action, string content = null)
        {
            return SendPipeData(new GarvetroPickerPipeData
            {
                ClientId = Identifier,
                Message = action.ToString()
            }, content);
        }

        /// <summary>
        /// Reduces an exchange to a flag: true only when a reply arrives and its Argument is
        /// exactly "1".
        /// </summary>
        private static bool SendPipeData(GarvetroPickerPipeData pipeData, string content)
        {
            try
            {
                return SendPipeDataSync<GarvetroPickerPipeData>(pipeData, content)?.Argument == "1";
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes the same 134148-byte structure image that requests use, with Argument "1" and
        /// this client's ClientId, which is the reply shape SendPipeData counts as success.
        /// Disposing the BinaryWriter closes the passed stream, so the caller cannot use it
        /// afterwards. Errors are logged, not thrown.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static void SendSuccessPipeData(Stream stream)
        {
            try
            {
                var data = new GarvetroPickerPipeData { Argument = "1", ClientId = Identifier };
                int intPtrSize = Marshal.SizeOf<GarvetroPickerPipeData>(data);

                IntPtr buffer = Marshal.AllocHGlobal(intPtrSize);

                var handle = GCHandle.Alloc(buffer);
                Marshal.StructureToPtr(data, buffer, false);
                byte[] buf = new byte[intPtrSize];
                Marshal.Copy(buffer, buf, 0, buf.Length);
                handle.Free();
                Marshal.FreeHGlobal(buffer);
                using (var binWriter = new BinaryWriter(stream))
                {
                    binWriter.Write(buf, 0, intPtrSize);
                    binWriter.Flush();
                    binWriter.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }

        }

        /// <summary>
        /// Like SendPipeData, but it also carries a reference property and extra arguments in
        /// ArgumentEx; the content still goes through SendData's shared section.
        /// </summary>
        private static bool SendMessage(PickerActionType action, string referenceProperty, string content,
            string additionArguments = null)
        {
            return SendPipeData(new GarvetroPickerPipeData
            {
                ClientId = Identifier,
                Message = action.ToString(),
                ReferenceProperty = referenceProperty,
                ArgumentEx = additionArguments
            }, content);
        }

        /// <summary>
        /// Sends the content through the shared section with the reference ID in ArgumentEx and
        /// returns the reply's Argument. It returns an empty string when the window is absent or no
        /// reply arrives.
        /// </summary>
        internal static string SendTitleData(string content, string referenceProperty, string referenceId)
        {
            if (GarvetroIsRunning)
            {
                var data = new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.AddReferenceTitleData.ToString(),
                    ReferenceProperty = referenceProperty,
                    ArgumentEx = referenceId
                };
                var result = SendPipeDataSync<GarvetroPickerPipeData>(data, content);
                return result?.Argument ?? "";
            }

            return "";
        }

        internal static bool SendImport(string content, string format)
        {
            if (GarvetroIsRunning)
            {
                return SendPipeData(new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.Import.ToString(),
                    ImportFormat = format
                }, content);
            }
            return false;
        }

        /// <summary>
        /// Sends the same request as SendImport but returns the whole reply structure, so callers
        /// can read more than the success flag. The result is null when the window is absent or the
        /// exchange fails.
        /// </summary>
        internal static GarvetroPickerPipeData SendImportEx(string content, string format)
        {
            if (GarvetroIsRunning)
            {
                return SendPipeDataSync<GarvetroPickerPipeData>(new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.Import.ToString(),
                    ImportFormat = format
                }, content);
            }
            return null;
        }

        /// <summary>
        /// The &amp;&amp; stops before any pipe work when the window is absent; this request
        /// carries no ImportFormat.
        /// </summary>
        internal static bool SendHunterImport(string text)
        {
            return GarvetroIsRunning && SendMessage(PickerActionType.Import, null, text);
        }

        internal static bool ShowGarvetroEntity(string identifier)
        {
            if (GarvetroIsRunning)
            {
                var data = new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.ShowGarvetroEntity.ToString(),
                    Argument = identifier
                };
                var result = SendPipeDataSync<GarvetroPickerPipeData>(data);
                return result?.Argument == "1";
            }

            return false;
        }

        internal static bool IsIdentifierAlreadyInProject(string identifier)
        {
            if (GarvetroIsRunning)
            {
                var data = new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.DuplicateCheck.ToString(),
                    Argument = identifier
                };
                var result = SendPipeDataSync<GarvetroPickerPipeData>(data);
                return result?.Argument == "1";
            }

            return false;
        }

        /// <summary>
        /// Returns null when the exchange fails but an empty string when the window is absent, so
        /// callers can tell the two cases apart.
        /// </summary>
        internal static string IsIdentifierAlreadyInProjectExtended(string obj)
        {
            if (GarvetroIsRunning)
            {
                var data = new GarvetroPickerPipeData
                {
                    ClientId = Identifier,
                    Message = PickerActionType.DuplicateCheckExtended.ToString(),
                    ArgumentEx = obj
                };
                var result = SendPipeDataSync<GarvetroPickerPipeData>(data);
                return result?.ArgumentEx;
            }
            return "";
        }

        private static string _identifier;
        /// <summary>
        /// Client ID made of a prefix digit followed by VersionString. The getter assigns "3" +
        /// VersionString only while the field is empty, but the first evaluation of Version stores
        /// "4" + VersionString in the same field. If Identifier is read before anything else
        /// touches Version, the getter's own assignment runs last and the value starts with "3". If
        /// Version was read first, as MonitorForm's title does, Identifier returns the "4" value.
        /// The setter always prefixes "3".
        /// </summary>
        internal static string Identifier
        {
            get
            {
                if (string.IsNullOrEmpty(_identifier))
                {
                    _identifier = "3" + VersionString;
                }
                return _identifier;
            }
            set { _identifier = "3" + value; }
        }

        private static bool _informationalVersionChecked;
        private static Version _version;
        /// <summary>
        /// Parsed from the assembly's AssemblyFileVersionAttribute. The flag is set before parsing,
        /// so the attribute is read at most once, and that first evaluation also overwrites
        /// _identifier as described for Identifier.
        /// </summary>
        internal static Version Version
        {
            get
            {
                if (!_informationalVersionChecked)
                {
                    _informationalVersionChecked = true;
                    _version = new Version(((AssemblyFileVersionAttribute)Assembly.GetAssembly(typeof(GarvetroBridge))
                        .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0]).Version);
                    _identifier = "4" + VersionString;
                }
                return _version;
            }
        }

        private static string _versionString;
        /// <summary>
        /// The major part is unpadded, and minor and build are padded to two digits: 5.3.12 gives
        /// "50312" and 6.10.7 gives "61007". When this property triggers Version's first
        /// evaluation, Version re-enters it. The outer += has already read the still-empty field
        /// before that nested call fills it, so the string is still built once from scratch.
        /// </summary>
        internal static string VersionString
        {
            get
            {
                if (string.IsNullOrEmpty(_versionString))
                {
                    _versionString += Version.Major.ToString();
                    _versionString += Version.Minor > 9 ? Version.Minor.ToString() : "0" + Version.Minor;
                    _versionString += Version.Build > 9 ? Version.Build.ToString() : "0" + Version.Build;
                }
                return _versionString;
            }
        }
    }
}
