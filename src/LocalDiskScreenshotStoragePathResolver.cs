/*
 * Turns a non-empty storage path into an absolute one resolved against the process's current
 * directory, and returns null or empty input unchanged.
 */
using System.IO;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;

namespace Shared.ScreenshotStorage.LocalDisk
{
	public class LocalDiskScreenshotStoragePathResolver : IScreenshotStoragePathResolver
	{
		public string ResolvePath(string path)
		{
			return GetAbsoluteDirectoryPath(path);
		}

		private static string GetAbsoluteDirectoryPath(string directoryPath)
		{
			return string.IsNullOrEmpty(directoryPath)
				? directoryPath
				: Path.GetFullPath(directoryPath);
		}
	}
}
