/*
 * Delegate type through which helpers pass log lines to their caller.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	public static class LogDelegates
	{
		public delegate void Log(string message);
	}
}
