// Stand-in for the host's shared library, which no registry serves: its IO retry and error log.
using System;
using System.IO;
using System.Threading;

namespace Oblatix.ManicTime.Shared.Helpers
{
	public static class IOHelper
	{
		/// <summary>
		/// Runs the action, trying again after a growing wait on IO and access failures; the last
		/// failure is thrown when the tries run out.
		/// </summary>
		public static void PerformIOActionWithRetry(Action action, int tryCount = 3, int firstDelayMilliseconds = 100, int delayIncreaseMilliseconds = 100)
		{
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					action();
					return;
				}
				catch (Exception exception) when ((exception is IOException || exception is UnauthorizedAccessException) && attempt < tryCount)
				{
					Thread.Sleep(firstDelayMilliseconds + (attempt - 1) * delayIncreaseMilliseconds);
				}
			}
		}
	}
}

namespace Oblatix.ManicTime.Shared.Logging
{
	public static class ApplicationLog
	{
		public static void WriteError(Exception exception)
		{
			Console.Error.WriteLine(exception);
		}
	}
}
