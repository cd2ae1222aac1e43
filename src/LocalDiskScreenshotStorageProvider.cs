/*
 * Implements the storage provider contract on the local file system. ScreenshotDirectoryBuilder
 * names the root, user, device and capture directories, and LocalDiskScreenshotStorageHelper does
 * the IO. Every Task-returning member runs synchronously on the calling thread and wraps its
 * result in a completed task, and no cancellation token is consulted. Change notifications come
 * from one LocalDiskScreenshotFileWatcher created in the constructor.
 * ObserveScreenshotStorageEntityChanges returns the same stream throughout, while Start and Stop
 * only swap or remove the underlying watcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;

namespace Shared.ScreenshotStorage.LocalDisk
{
	public class LocalDiskScreenshotStorageProvider : IScreenshotStorageProvider
	{
		private readonly ScreenshotDirectoryBuilder _screenshotDirectoryBuilder;
		private readonly LocalDiskScreenshotFileWatcher _localFileWatcher;

		public LocalDiskScreenshotStorageProvider(
			ScreenshotStore screenshotStore,
			ScreenshotDirectoryBuilder screenshotDirectoryBuilder)
		{
			_screenshotDirectoryBuilder = screenshotDirectoryBuilder;
			// GetScreenshotSizeOrZero is handed over so that watcher events can carry a file's
			// current size.
			_localFileWatcher = new LocalDiskScreenshotFileWatcher(screenshotStore.MultipleUserStorage, GetScreenshotSizeOrZero);
		}

		public Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string environmentId, DateTime date, CancellationToken cancellationToken)
		{
			// A missing capture-level directory gives an empty array rather than an error.
			var allPaths = LocalDiskScreenshotStorageHelper
				.EnumerateFiles(_screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, environmentId, date).Path)
				.ToArray();
					
			return Task.FromResult(allPaths);
		}

		public Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string environmentId, CancellationToken cancellationToken)
		{
			var directories = LocalDiskScreenshotStorageHelper
				.EnumerateCaptureLevelDirectories(_screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, environmentId).Directory)
				.ToArray();
					
			return Task.FromResult(directories);
		}

		public Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken)
		{
			var directories = LocalDiskScreenshotStorageHelper
				.EnumerateDeviceLevelDirectories(_screenshotDirectoryBuilder.BuildUserLevelDirectory(userId))
				.ToArray();
					
			return Task.FromResult(directories);
		}

		public Task<string[]> GetUserLevelDirectoriesAsync(CancellationToken cancellationToken)
		{
			var directories = LocalDiskScreenshotStorageHelper
				.EnumerateUserLevelDirectories(_screenshotDirectoryBuilder.BuildRootDirectory())
				.ToArray();
					
			return Task.FromResult(directories);
		}

		public Task<ScreenshotPathWithSize> GetScreenshotAsync(string filePath, CancellationToken cancellationToken)
		{
			var screenshot = LocalDiskScreenshotStorageHelper.GetScreenshot(filePath);
			
			return Task.FromResult(screenshot);
		}

		public Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken)
		{
			// A missing file throws rather than yielding null as GetScreenshotAsync does; the
			// caller owns and must dispose the stream.
			var stream = (Stream)File.OpenRead(filePath);
			
			return Task.FromResult(stream);
		}

		public Task<bool> DeleteCaptureLevelDirectoryAsync(int? userId, string environmentId, DateTime date, bool assumeEmpty, CancellationToken cancellationToken)
		{
			var result = LocalDiskScreenshotStorageHelper
				.DeleteDirectory(_screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, environmentId, date).Path, !assumeEmpty);

			return Task.FromResult(result);
		}

		public Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string environmentId, CancellationToken cancellationToken)
		{
			var result = LocalDiskScreenshotStorageHelper
				.DeleteDirectory(_screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, environmentId).Directory, true);

			return Task.FromResult(result);
		}

		public Task<bool> DeleteUserLevelDirectoryAsync(int? userId, CancellationToken cancellationToken)
		{
			var result = LocalDiskScreenshotStorageHelper
				.DeleteDirectory(_screenshotDirectoryBuilder.BuildUserLevelDirectory(userId), true);
			
			return Task.FromResult(result);
		}

		public Task<ScreenshotPathWithSize> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken)
		{
			var result = LocalDiskScreenshotStorageHelper.DeleteFile(filePath, true);
			
			return Task.FromResult(result);
		}

		public Task EstablishStorageEnvironmentAsync(string customDirectory, CancellationToken cancellationToken)
		{
			// A null customDirectory falls back to the root. Because the method is not async, a
			// failed writability probe throws synchronously here instead of returning a faulted
			// task.
			LocalDiskScreenshotStorageHelper.CreateDirectory(customDirectory ?? _screenshotDirectoryBuilder.BuildRootDirectory());
			
			return Task.FromResult(true);
		}

		public IObservable<ScreenshotStorageEntityChanged> ObserveScreenshotStorageEntityChanges()
		{
			return _localFileWatcher.Observe();
		}

		public void StartObservingScreenshotStorageEntityChanges(string directory)
		{
			// Replaces any previous watcher; subscriptions already taken from
			// ObserveScreenshotStorageEntityChanges stay attached.
			_localFileWatcher.SetObservationDirectory(directory);
		}

		public void StopObservingScreenshotStorageEntityChanges()
		{
			_localFileWatcher.Disable();
		}

		public Task<Stream> OpenSaveScreenshotStreamAsync(string filePath, CancellationToken cancellationToken)
		{
			LocalDiskScreenshotStorageHelper.EnsureDirectoryExists(Path.GetDirectoryName(filePath));
			
			// FileMode.Create truncates an existing file, so saving to an existing path overwrites
			// it; the caller disposes the stream.
			var stream = (Stream)File.Open(filePath, FileMode.Create);
			
			return Task.FromResult(stream);
		}

		private long GetScreenshotSizeOrZero(string filePath)
		{
			// Reading .Result does not wait, since GetScreenshotAsync returns an already completed
			// task; a missing file gives 0.
			var screenshot = GetScreenshotAsync(filePath, CancellationToken.None).Result;
			
			return screenshot?.Size ?? 0;
		}
	}
}
