// Stand-in for the host's shared library, which no registry serves: the storage plug-in contract.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage
{
	public class ScreenshotPathWithSize
	{
		public ScreenshotPathWithSize(string path, long size)
		{
			Path = path;
			Size = size;
		}

		public string Path { get; }

		public long Size { get; }
	}

	/// <summary>
	/// The host matches Name against the configured storage kind to pick the plug-in class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ScreenshotStorageServiceProviderAttribute : Attribute
	{
		public ScreenshotStorageServiceProviderAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public interface IScreenshotStorageServiceProvider
	{
		void RegisterServices(ContainerBuilder builder);
	}

	public interface IScreenshotStorageProvider
	{
		Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string environmentId, DateTime date, CancellationToken cancellationToken);
		Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string environmentId, CancellationToken cancellationToken);
		Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken);
		Task<string[]> GetUserLevelDirectoriesAsync(CancellationToken cancellationToken);
		Task<ScreenshotPathWithSize> GetScreenshotAsync(string filePath, CancellationToken cancellationToken);
		Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken);
		Task<bool> DeleteCaptureLevelDirectoryAsync(int? userId, string environmentId, DateTime date, bool assumeEmpty, CancellationToken cancellationToken);
		Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string environmentId, CancellationToken cancellationToken);
		Task<bool> DeleteUserLevelDirectoryAsync(int? userId, CancellationToken cancellationToken);
		Task<ScreenshotPathWithSize> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken);
		Task EstablishStorageEnvironmentAsync(string customDirectory, CancellationToken cancellationToken);
		IObservable<ScreenshotStorageEntityChanged> ObserveScreenshotStorageEntityChanges();
		void StartObservingScreenshotStorageEntityChanges(string directory);
		void StopObservingScreenshotStorageEntityChanges();
		Task<Stream> OpenSaveScreenshotStreamAsync(string filePath, CancellationToken cancellationToken);
	}
}
