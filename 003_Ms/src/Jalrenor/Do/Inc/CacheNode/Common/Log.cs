using Ms.Jalrenor.Do.Inc.CacheNode.Common.Types;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	/// <summary>
	/// Reports a message to the rolling log that /log serves.
	/// </summary>
	public static class Log
	{
		public static void Report(string message)
		{
			BaseService.RollingLog.Add(new RollingLogEntry { Timestamp = DoincValidationModule.DoincDateTime.PstNow, Message = message });
		}
	}
}
