using System;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

namespace ChromePickerBroker
{
	/// <summary>
	/// Each setting is read from HKCU once per process and then cached. A setter updates the cache
	/// and writes through to the registry.
	/// </summary>
	internal class PickerSettings
	{
		const string _regKeyName = @"Software\Swiss Academic Software\Garvetro 4\Garvetro Picker\Chrome";
		private static bool? _detectIsbnDoi;
		private static bool? _enableTrace;
		private static bool? _enableHunter;
		private static bool? _showImportMsgBox;

		internal static bool DetectIsbnDoi
		{
			get
			{
				if (_detectIsbnDoi == null)
					_detectIsbnDoi = GetRegVal("DetectIsbnDoi");

				return _detectIsbnDoi == true;
			}
			set
			{
				_detectIsbnDoi = value;
				SetRegVal("DetectIsbnDoi", value);
			}
		}
		public static bool EnableTrace
		{
			get
			{
				if (_enableTrace == null)
					_enableTrace = GetRegVal("EnableTrace");

				return _enableTrace == true;
			}
			set
			{
				_enableTrace = value;
				SetRegVal("EnableTrace", value);
			}
		}

		internal static bool EnableHunter
		{
			get
			{
				if (_enableHunter == null)
					_enableHunter = GetRegVal("EnableHunter");

				return _enableHunter == true;
			}
			set
			{
				_enableHunter = value;
				SetRegVal("EnableHunter", value);
			}
		}

		internal static bool ShowImportMsgBox
		{
			get
			{
				if (_showImportMsgBox == null)
					_showImportMsgBox = GetRegVal("ShowImportMsgBox");

				return _showImportMsgBox == true;
			}
			set
			{
				_showImportMsgBox = value;
				SetRegVal("ShowImportMsgBox", value);
			}
		}

		private static void SetRegVal(string name, bool value)
		{
			try
			{
				using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(_regKeyName))
				{
					// Values are stored as the strings "1" and "0", not as DWORDs.
					regKey.SetValue(name, value ? "1" : "0");
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex.Message, "SetRegVal");
			}
		}

		private static bool GetRegVal(string name)
		{
			try
			{
				// CreateSubKey also creates the key when it is absent, so even a read can write to
				// the registry.
				using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(_regKeyName))
				{
					object val = regKey.GetValue(name);
					// A missing value counts as true, so every setting defaults to on.
					return val == null || val.ToString() == "1";
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex.Message, "GetRegVal");
				// A failed read also yields true, the same as the default.
				return true;
			}
		}
	}
}
