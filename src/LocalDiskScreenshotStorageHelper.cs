/*
 * Static file system helpers behind the local disk provider: enumerating user, device and capture
 * directories and screenshot files, measuring and deleting files and directories, and creating
 * directories. Missing directories yield empty sequences and missing files yield null or zero
 * rather than exceptions. Delete failures are logged and reported as false or null.
 * CreateDirectory confirms that a directory is writable by creating a throwaway file with
 * TestFileExtension, which the file watcher filters out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Shared.ScreenshotStorage.LocalDisk
{
	internal static class LocalDiskScreenshotStorageHelper
	{
		/// <summary>
		/// Suffix of the probe files that AssertDirectoryWritable creates;
		/// LocalDiskScreenshotFileWatcher ignores names ending with it, case-insensitively.
		/// </summary>
		public const string TestFileExtension = ".ignore";

		/// <summary>
		/// Sums the capture and thumbnail sizes, counting a missing file as 0; for example, a
		/// 120000-byte capture with no thumbnail gives 120000.
		/// </summary>
		public static long GetSize(this CaptureFile captureFile)
		{
			return GetFileSizeOrDefault(GetFileInfoOrDefault(captureFile.CaptureFilePath))
			       + GetFileSizeOrDefault(GetFileInfoOrDefault(captureFile.ThumbnailFilePath));
        }

		public static FileInfo GetFileInfoOrDefault(string filePath)
		{
			FileInfo file = null;
			
			// File.Exists returns false for null or invalid paths rather than throwing, so the try
			// guards only the FileInfo construction, whose errors are logged before null is
			// returned.
			if (System.IO.File.Exists(filePath))
			{
				try
				{
					file = new FileInfo(filePath);
				}
				catch (Exception exception)
				{
					ApplicationLog.WriteError(exception);
				}
			}
			
			return file;
		}

		public static IEnumerable<ScreenshotPathWithSize> EnumerateFiles(string directory)
		{
			var directoryInfo = new DirectoryInfo(directory);
			
			if (!directoryInfo.Exists)
				return Enumerable.Empty<ScreenshotPathWithSize>();

			// Only files directly in the directory that match CaptureFile.FileFilterFormat are
			// listed. Mapping is deferred until enumeration, and an entry whose mapping finds no
			// file or hits an IOException becomes null in the sequence rather than being dropped.
			return directoryInfo
				.EnumerateFiles(CaptureFile.FileFilterFormat, SearchOption.TopDirectoryOnly)
				.Select(CreateScreenshotPathWithSize);
		}

		public static IEnumerable<string> EnumerateUserLevelDirectories(string rootDirectory)
		{
			var directoryInfo = new DirectoryInfo(rootDirectory);
			
			if (!directoryInfo.Exists)
				return Enumerable.Empty<string>();

			// Every subdirectory of the root, unfiltered, is returned as a user-level directory.
			return directoryInfo
				.EnumerateDirectories()
				.Select(d => d.FullName);
		}

		public static IEnumerable<string> EnumerateDeviceLevelDirectories(string userDirectory)
		{
			var directoryInfo = new DirectoryInfo(userDirectory);
			
			if (!directoryInfo.Exists)
				return Enumerable.Empty<string>();

			// Every subdirectory of the user directory, unfiltered, is returned as a device-level
			// directory.
			return directoryInfo
				.EnumerateDirectories()
				.Select(d => d.FullName);
		}

        public static IEnumerable<string> EnumerateCaptureLevelDirectories(string captureDirectory)
        {
            var directoryInfo = new DirectoryInfo(captureDirectory);
			
            if (!directoryInfo.Exists)
                return Enumerable.Empty<string>();

            // Unlike the user and device levels, capture directories are filtered by
            // CaptureDirectory.DirectoryFilterFormat.
            return directoryInfo
                .EnumerateDirectories(CaptureDirectory.DirectoryFilterFormat, SearchOption.TopDirectoryOnly)
                .Select(d => d.FullName);
        }

		public static ScreenshotPathWithSize GetScreenshot(string path)
		{
			var fileInfo = GetFileInfoOrDefault(path);

			return CreateScreenshotPathWithSize(fileInfo);
		}

		/// <summary>
		/// Also returns true when the directory is absent, so false means only that deletion threw
		/// after retries. With includeContents false, a non-empty directory fails.
		/// </summary>
		public static bool DeleteDirectory(string directory, bool includeContents)
		{
            try
            {
				var directoryInfo = new DirectoryInfo(directory);
			
                if (directoryInfo.Exists)
                {
                    IOHelper.PerformIOActionWithRetry(() =>
                    {
                        directoryInfo.Delete(includeContents);
                    });
                }
            }
            catch (Exception exception)
            {
				ApplicationLog.WriteError(exception);
				return false;
            }
            
			return true;
        }

		public static ScreenshotPathWithSize DeleteFile(string filePath, bool withRetry)
		{
			var fileInfo = new FileInfo(filePath);
			
			if (!fileInfo.Exists)
				return null;
			
			try
			{
                // The size is captured before deleting because it cannot be read afterwards; a
                // null result means the file was missing or deletion failed.
                var screenshotPathWithSize = CreateScreenshotPathWithSize(fileInfo);

				// withRetry selects the retry overload with explicit arguments; otherwise a single
				// attempt is made and any failure is logged.
				if (withRetry)
				{
					IOHelper.PerformIOActionWithRetry(() =>
					{
						fileInfo.Delete();
					}, 4, 500, 500);
				}
				else
				{
					fileInfo.Delete();
				}
				
                return screenshotPathWithSize;
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
			}

			return null;
		}

		public static void EnsureDirectoryExists(string directory)
		{
			if (Directory.Exists(directory))
				return;

			CreateDirectory(directory);
		}

		/// <summary>
		/// Directory.CreateDirectory succeeds when the directory already exists, so the writability
		/// probe runs on every call. A probe failure propagates to the caller.
		/// </summary>
		public static void CreateDirectory(string directory)
		{
			IOHelper.PerformIOActionWithRetry(() =>
			{
				Directory.CreateDirectory(directory);
			});

			// Try create tmp file to test if directory is writable
			AssertDirectoryWritable(directory);
        }

        private static long GetFileSizeOrDefault(this FileInfo fileInfo)
        {
	        // A null FileInfo counts as 0 bytes.
	        return fileInfo?.Length ?? 0;
        }

        private static ScreenshotPathWithSize CreateScreenshotPathWithSize(this FileInfo fileInfo)
        {
			try
			{
				return fileInfo != null && fileInfo.Exists
					? new ScreenshotPathWithSize(fileInfo.FullName, fileInfo.Length)
					: null;
			}
			catch (IOException)
			{
				// Covers Length throwing, for example when the file disappears between the Exists
				// check and the read.
				return null;
			}
		}

		private static void AssertDirectoryWritable(string directory)
		{
			// A random name avoids clashing with real files; buffer size 1 and DeleteOnClose leave
			// a zero-length file that is removed as soon as the using block closes it.
			using (System.IO.File.Create(
				Path.Combine(directory, Path.GetRandomFileName() + TestFileExtension),
				1,
				FileOptions.DeleteOnClose))
			{
			}
		}
	}
}
