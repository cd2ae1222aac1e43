// Stand-in for the host's shared library, which no registry serves: the entities of the storage tree.
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities
{
	public abstract class ScreenshotStorageEntity
	{
		protected ScreenshotStorageEntity(string path)
		{
			Path = path;
		}

		public string Path { get; }

		public override string ToString()
		{
			return GetType().Name + " " + Path;
		}
	}

	public class UserDirectory : ScreenshotStorageEntity
	{
		public UserDirectory(string path) : base(path)
		{
		}
	}

	public class DeviceDirectory : ScreenshotStorageEntity
	{
		public DeviceDirectory(string path) : base(path)
		{
		}

		public string Directory => Path;
	}

	/// <summary>
	/// A date folder; DirectoryFilterFormat is the search pattern for such folders.
	/// </summary>
	public class CaptureDirectory : ScreenshotStorageEntity
	{
		public const string DateFormat = "yyyy-MM-dd";
		public const string DirectoryFilterFormat = "????-??-??";

		public CaptureDirectory(string path) : base(path)
		{
		}
	}

	/// <summary>
	/// A screenshot file, with its thumbnail beside it; FileFilterFormat is the search pattern for
	/// screenshot files.
	/// </summary>
	public class CaptureFile : ScreenshotStorageEntity
	{
		public const string FileFilterFormat = "*.jpg";

		public CaptureFile(string path, long? size) : base(path)
		{
			Size = size;
		}

		public string CaptureFilePath => Path;

		public string ThumbnailFilePath => System.IO.Path.ChangeExtension(Path, ".thumbnail");

		public long? Size { get; }

		public override string ToString()
		{
			return base.ToString() + " (" + (Size?.ToString() ?? "no size") + ")";
		}
	}
}
