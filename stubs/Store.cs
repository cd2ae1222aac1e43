// Stand-in for the host's shared library, which no registry serves: the storage setting and layout.
using System;
using System.Globalization;
using System.IO;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Store
{
	public interface IScreenshotStoragePathResolver
	{
		string ResolvePath(string path);
	}

	/// <summary>
	/// The host's storage setting; the folder may be relative.
	/// </summary>
	public class ScreenshotStore
	{
		public ScreenshotStore(string directory, bool multipleUserStorage)
		{
			Directory = directory;
			MultipleUserStorage = multipleUserStorage;
		}

		public string Directory { get; }

		public bool MultipleUserStorage { get; }
	}

	/// <summary>
	/// Builds root/userId/environmentId/yyyy-MM-dd in multiple-user storage and
	/// root/environmentId/yyyy-MM-dd otherwise, the root resolved by the plug-in.
	/// </summary>
	public class ScreenshotDirectoryBuilder
	{
		private readonly ScreenshotStore _screenshotStore;
		private readonly IScreenshotStoragePathResolver _pathResolver;

		public ScreenshotDirectoryBuilder(ScreenshotStore screenshotStore, IScreenshotStoragePathResolver pathResolver)
		{
			_screenshotStore = screenshotStore;
			_pathResolver = pathResolver;
		}

		public string BuildRootDirectory()
		{
			return _pathResolver.ResolvePath(_screenshotStore.Directory);
		}

		public string BuildUserLevelDirectory(int? userId)
		{
			return _screenshotStore.MultipleUserStorage
				? Path.Combine(BuildRootDirectory(), userId.ToString())
				: BuildRootDirectory();
		}

		public DeviceDirectory BuildDeviceLevelDirectory(int? userId, string environmentId)
		{
			return new DeviceDirectory(Path.Combine(BuildUserLevelDirectory(userId), environmentId));
		}

		public CaptureDirectory BuildCaptureLevelDirectory(int? userId, string environmentId, DateTime date)
		{
			var dateName = date.ToString(CaptureDirectory.DateFormat, CultureInfo.InvariantCulture);

			return new CaptureDirectory(Path.Combine(BuildDeviceLevelDirectory(userId, environmentId).Directory, dateName));
		}
	}
}
