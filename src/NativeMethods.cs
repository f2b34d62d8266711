using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Threading;

namespace ChromePickerBroker
{
    internal class NativeMethods
    {
        internal const uint FILE_SHARE_DELETE = 0x4;
		internal const uint FILE_SHARE_READ   = 0x00000001;
        internal const uint FILE_SHARE_WRITE  = 0x00000002;
        internal const uint OPEN_EXISTING     = 3;
        internal const uint CREATE_ALWAYS     = 2;
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
		internal const uint DUPLEX            = (0x00000003);

		// Group SID is for the logon
		public const uint SE_GROUP_LOGON_ID = 0xC0000000;

		public const int TokenGroups = 2;

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern IntPtr LocalFree(IntPtr p);

		[DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern IntPtr LocalAlloc(int flag, int size);

		[DllImport("User32", CharSet = CharSet.Auto)]
		internal static extern int RegisterWindowMessage(string msgName);

		[DllImport("kernel32.dll")]
		internal static extern int ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, out string buffer, int size, out int lpNumberOfBytesRead);

		[DllImport("ieframe.dll")]
        public static extern int IEGetWriteableHKCU(ref IntPtr phKey);

		[DllImport("ieframe.dll")]
        public static extern int IEIsProtectedModeProcess(ref bool pbResult);

		/// <summary>
		/// Builds attributes for a pipe that low-integrity and AppContainer processes can open. The
		/// descriptor comes from ConvertStringSecurityDescriptorToSecurityDescriptor, so whoever
		/// takes the returned struct owns lpSecurityDescriptor and must release it with LocalFree.
		/// </summary>
		internal static SECURITY_ATTRIBUTES CreateLowIntegrityNamedPipe()
        {
			// creating "Low" integrity named pipes
			IntPtr securityDescriptorPointer = IntPtr.Zero;
			int securityDescriptorSize = 0;
			StringBuilder security = new StringBuilder();

			// The SACL gives the object a low mandatory label with no-write-up, so low-integrity
			// callers are not refused. The DACL grants access to Everyone (WD) and to all
			// application packages (AC).
			security.Append("S:(ML;;NW;;;LW)D:(A;;0x12019b;;;WD)(A;;0x12019f;;;AC)");

			// Grants the current user's owner SID the same access mask as the AC entry.
			security.AppendFormat("(A;;0x12019f;;;{0})", WindowsIdentity.GetCurrent().Owner.Value);

			// Revision 1 is the only SDDL revision the API accepts.
			bool resultOk = ConvertStringSecurityDescriptorToSecurityDescriptor(security.ToString(), 1, out securityDescriptorPointer, out securityDescriptorSize);

			NativeMethods.SECURITY_ATTRIBUTES saPipe = new NativeMethods.SECURITY_ATTRIBUTES();
			// nLength must hold the marshalled size of the struct.
			saPipe.nLength = Marshal.SizeOf(saPipe);
			// Marks handles created with these attributes as inheritable by child processes.
			saPipe.bInheritHandle = 1;
			saPipe.lpSecurityDescriptor = securityDescriptorPointer;
			return saPipe;
        }

		[DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
			[In] string StringSecurityDescriptor
			, [In] uint StringSDRevision
			, out IntPtr SecurityDescriptor
			, out int SecurityDescriptorSize
		);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern SafeFileHandle CreateFile(
			string pipeName
			, uint dwDesiredAccess
			, uint dwShareMode
			, IntPtr lpSecurityAttributes
			, uint dwCreationDisposition
			, uint dwFlagsAndAttributes
			, IntPtr hTemplate
			);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern int ConnectNamedPipe(
			SafeFileHandle hNamedPipe,
			IntPtr lpOverlapped
			);

		[DllImport("kernel32.dll")]
		private static extern bool WriteFile(
			IntPtr hFile,
			byte[] lpBuffer,
			uint nNumberOfBytesToWrite,
			out uint lpNumberOfBytesWritten,
			[In] ref NativeOverlapped lpOverlapped
			);

        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        internal struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        [Flags]
        internal enum FileMapAccess : uint
        {
            FileMapCopy = 0x0001,
            FileMapWrite = 0x0002,
            FileMapRead = 0x0004,
            FileMapAllAccess = 0x001f,
            FileMapExecute = 0x0020,
        }

        internal enum FileProtection : uint
        {
            ReadOnly = 0x02,
            ReadWrite = 0x04,
        }

        /// <summary>
        /// These values reuse the FileMapAccess bits so either enum can be passed to a
        /// MapViewOfFile overload.
        /// </summary>
        internal enum FileRights : uint
        {
            Read = (FileMapAccess.FileMapRead),
            Write = (FileMapAccess.FileMapWrite),
            ReadWrite = FileMapAccess.FileMapWrite | FileMapAccess.FileMapRead
        }

		public static string GetLogonId()
		{
			int tokenInfoLength = 0;
			// The first call passes no buffer and only reports the size needed in tokenInfoLength,
			// so its failure here is expected.
			bool success = GetTokenInformation(WindowsIdentity.GetCurrent().Token, TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, tokenInfoLength, out tokenInfoLength);
			IntPtr TokenInformation = Marshal.AllocHGlobal(tokenInfoLength);
			success = GetTokenInformation(WindowsIdentity.GetCurrent().Token, TOKEN_INFORMATION_CLASS.TokenGroups, TokenInformation, tokenInfoLength, out tokenInfoLength);

			if (!success)
			{
				Marshal.FreeHGlobal(TokenInformation);
				// The caller gets an empty string both when the query fails and when no logon
				// group is found.
				return string.Empty;
			}

			string sidStr = string.Empty;
			TOKEN_GROUPS tokenGroups = (TOKEN_GROUPS)Marshal.PtrToStructure(TokenInformation, typeof(TOKEN_GROUPS));
			int sidatt_size = Marshal.SizeOf(new SID_AND_ATTRIBUTES());

			for (int index = 0; index < tokenGroups.GroupCount; index++)
			{
				// Entries start one pointer-size after the base because GroupCount is padded to
				// pointer alignment. On 64-bit, entry i sits at base + 8 + i * 16.
				SID_AND_ATTRIBUTES sidAndAttributes = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(
						new IntPtr(TokenInformation.ToInt64() + index * sidatt_size + IntPtr.Size),
						typeof(SID_AND_ATTRIBUTES));

				// Both bits of SE_GROUP_LOGON_ID must be set. Only the first matching group is
				// used.
				if ((sidAndAttributes.Attributes & SE_GROUP_LOGON_ID) == SE_GROUP_LOGON_ID)
				{
					IntPtr stringPtrSid = IntPtr.Zero;
					ConvertSidToStringSid(sidAndAttributes.Sid, out stringPtrSid);
					sidStr = Marshal.PtrToStringAuto(stringPtrSid);
					// The string from ConvertSidToStringSid is allocated with LocalAlloc, so it is
					// freed here after being copied to a managed string.
					LocalFree(stringPtrSid);
					break;
				}
			}
			Marshal.FreeHGlobal(TokenInformation);
			return sidStr;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr OpenFileMapping(
			uint dwDesiredAccess,
			bool bInheritHandle,
			string lpName
			);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern IntPtr MapViewOfFile(
			IntPtr hFileMappingObject,
			FileMapAccess dwDesiredAccess,
			uint dwFileOffsetHigh,
			uint dwFileOffsetLow,
			int dwNumberOfBytesToMap
			);

		[DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateFileMapping(
			IntPtr hFile,
			IntPtr lpAttributes,
			FileProtection flProtect,
			uint dwMaximumSizeHigh,
			uint dwMaximumSizeLow,
			string lpName
			);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateFileMappingFromApp(
            IntPtr hFile,
            IntPtr lpAttributes,
            FileProtection flProtect,
            uint dwMaximumSizeHigh,
            string lpName
            );

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr MapViewOfFile(
            IntPtr hFileMappingObject,
            FileRights dwDesiredAccess,
            uint dwFileOffsetHigh,
            uint dwFileOffsetLow,
            uint dwNumberOfBytesToMap
			);


		[DllImport("Kernel32.dll")]
        internal static extern bool UnmapViewOfFile(IntPtr map);

		[DllImport("kernel32.dll")]
        internal static extern int CloseHandle(IntPtr hObject);

		[DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool ConvertSidToStringSid(IntPtr pSID, out IntPtr ptrSid);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool GetTokenInformation(
				IntPtr TokenHandle,
				TOKEN_INFORMATION_CLASS TokenInformationClass,
				IntPtr TokenInformation,
				int TokenInformationLength,
				out int ReturnLength);

		public struct SID_AND_ATTRIBUTES
		{
			public IntPtr Sid;
			public uint Attributes;
		}

		// See http://social.msdn.microsoft.com/Forums/en-US/ncl/thread/e496eb93-a1f0-4e85-9e1f-43614533ca65
		public struct TOKEN_GROUPS
		{
			public int GroupCount;
			/// <summary>
			/// SizeConst = 1 only describes the first entry. The real count is in GroupCount, and
			/// GetLogonId reads each entry by offset.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
			public SID_AND_ATTRIBUTES[] Groups;
		}

		private enum TOKEN_INFORMATION_CLASS
		{
			TokenUser = 1,
			/// <summary>
			/// Numbering starts at 1, so TokenGroups is 2, the same as the TokenGroups constant
			/// above.
			/// </summary>
			TokenGroups,
			TokenPrivileges,
			TokenOwner,
			TokenPrimaryGroup,
			TokenDefaultDacl,
			TokenSource,
			TokenType,
			TokenImpersonationLevel,
			TokenStatistics,
			TokenRestrictedSids,
			TokenSessionId,
			TokenGroupsAndPrivileges,
			TokenSessionReference,
			TokenSandBoxInert,
			TokenAuditPolicy,
			TokenOrigin
		}
	}
}
