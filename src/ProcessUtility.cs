using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ChromePickerBroker
{
	public static class ProcessUtility
	{
		[DllImport("kernel32.dll")]
		private static extern bool CreateProcess(
		   string lpApplicationName,
		   string lpCommandLine,
		   IntPtr lpProcessAttributes,
		   IntPtr lpThreadAttributes,
		   bool bInheritHandles,
		   uint dwCreationFlags,
		   IntPtr lpEnvironment,
		   string lpCurrentDirectory,
		   ref STARTUPINFO lpStartupInfo,
		   out PROCESS_INFORMATION lpProcessInformation
		   );

		public struct SECURITY_ATTRIBUTES
		{
			public int length;
			public IntPtr lpSecurityDescriptor;
			public bool bInheritHandle;
		}

		public struct STARTUPINFO
		{
			public uint cb;
			public String lpReserved;
			public String lpDesktop;
			public String lpTitle;
			public uint dwX;
			public uint dwY;
			public uint dwXSize;
			public uint dwYSize;
			public uint dwXCountChars;
			public uint dwYCountChars;
			public uint dwFillAttribute;
			public uint dwFlags;
			public Int16 wShowWindow;
			public Int16 cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		public struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public uint dwProcessId;
			public uint dwThreadId;
		}

		/// <summary>
		/// Asks for the child to start outside the caller's job object. This succeeds only when the
		/// job permits breakaway.
		/// </summary>
		const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;

		public static void Start(string path)
		{
			try
			{
				STARTUPINFO startupInfo = new STARTUPINFO();
				PROCESS_INFORMATION processInformation = new PROCESS_INFORMATION();
				// With no command line, the child receives only its own path and no arguments.
				CreateProcess(
					path,
					null,
					IntPtr.Zero,
					IntPtr.Zero,
					false,
					CREATE_BREAKAWAY_FROM_JOB,
					IntPtr.Zero,
					new FileInfo(path).Directory.FullName,
					ref startupInfo,
					out processInformation
				);
			}
			catch (Exception ex)
			{
				Log.Write(ex.Message, "Start");
			}
		}
	}
}
