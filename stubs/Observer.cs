// Stand-in for the host's shared library, which no registry serves: storage change events and the path parser.
using System;
using System.Globalization;
using System.IO;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Observer
{
	public enum ScreenshotStorageEntityChange
	{
		Created,
		Changed,
		Deleted,
		Renamed
	}

	public class ScreenshotStorageEntityChanged
	{
		public ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange change, ScreenshotStorageEntity oldEntity, ScreenshotStorageEntity newEntity)
		{
			Change = change;
			OldEntity = oldEntity;
			NewEntity = newEntity;
		}

		public ScreenshotStorageEntityChange Change { get; }

		public ScreenshotStorageEntity OldEntity { get; }

		public ScreenshotStorageEntity NewEntity { get; }
	}

	public static class ScreenshotStorageEntityParser
	{
		/// <summary>
		/// Reads what a path under the root stands for in root/[userId/]environmentId/yyyy-MM-dd/file;
		/// the size is asked for screenshot files only.
		/// </summary>
		public static bool TryParseAsScreenshotStorageEntity(string rootDirectory, string path, Func<long?> getSize, bool isMultipleUserStorage, out ScreenshotStorageEntity entity)
		{
			entity = null;
			var root = rootDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

			if (!path.StartsWith(root, StringComparison.Ordinal))
				return false;

			var parts = path.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
			var offset = isMultipleUserStorage ? 1 : 0;
			var level = parts.Length - offset;

			if (parts.Length == 0 || level > 3)
				return false;
			if (isMultipleUserStorage && !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out _))
				return false;
			if (level >= 2 && !DateTime.TryParseExact(parts[offset + 1], CaptureDirectory.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
				return false;
			if (level == 3 && !parts[offset + 2].EndsWith(CaptureFile.FileFilterFormat.Substring(1), StringComparison.OrdinalIgnoreCase))
				return false;

			switch (level)
			{
				case 0:
					entity = new UserDirectory(path);
					break;
				case 1:
					entity = new DeviceDirectory(path);
					break;
				case 2:
					entity = new CaptureDirectory(path);
					break;
				default:
					entity = new CaptureFile(path, getSize());
					break;
			}

			return true;
		}
	}
}
