namespace ChromePickerBroker
{
	/// <summary>
	/// Categories used to tag monitor log entries.
	/// </summary>
	internal enum MonitorLogType
	{
		Picker,
		Broker,
		Error,
		Info,
		Garvetro
	}
}
