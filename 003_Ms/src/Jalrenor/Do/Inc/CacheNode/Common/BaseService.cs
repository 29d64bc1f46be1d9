using System;
using System.Linq;
using System.Threading;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Types;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	/// <summary>
	/// Base of the service: keeps the latest exceptions, which /summary serves, and the rolling log,
	/// which /log serves.
	/// </summary>
	public class BaseService
	{
		private static long exceptionCount;

		private static CircularBuffer<ExceptionEntry> Exceptions = new CircularBuffer<ExceptionEntry>(100);

		public static CircularBuffer<RollingLogEntry> RollingLog = new CircularBuffer<RollingLogEntry>(100);

		public static long ExceptionCount
		{
			get { return Interlocked.Read(ref exceptionCount); }
		}

		/// <summary>
		/// The kept exceptions recorded within the last minute.
		/// </summary>
		public static int ExceptionRatePerMinute
		{
			get
			{
				var oneMinuteAgo = DoincDateTime.PstNow.AddMinutes(-1);
				return GetExceptions().Count(x => x != null && x.Timestamp > oneMinuteAgo);
			}
		}

		public static void LogException(Exception exception)
		{
			LogException(exception, null, null);
		}

		/// <summary>
		/// The friendly name defaults to the exception's type name, and the text to the whole
		/// exception; a message is kept with the exception's own message.
		/// </summary>
		public static void LogException(Exception exception, string friendlyName, string message)
		{
			Interlocked.Increment(ref exceptionCount);
			Exceptions.Add(new ExceptionEntry
			{
				Timestamp = DoincDateTime.PstNow,
				FriendlyName = friendlyName ?? exception.GetType().Name,
				Exp = message == null ? exception.ToString() : string.Format("{0} : {1}", message, exception.Message)
			});
		}

		/// <summary>
		/// Oldest first; slots not yet written are null.
		/// </summary>
		public static ExceptionEntry[] GetExceptions()
		{
			return Exceptions.GetArray();
		}
	}
}
