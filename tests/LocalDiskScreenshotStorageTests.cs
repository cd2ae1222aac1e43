/*
 * These tests load the plug-in the way the host does and check its registrations, path resolution,
 * environment check, saving, reading, browsing and deleting, and its change watcher against a real
 * temporary folder. xUnit builds a new instance for each test, so every test gets its own random
 * root, container and event queue, and Dispose removes that root. Watcher events are queued in a
 * BlockingCollection. Next waits for one event; Expect keeps taking events until one matches a
 * kind and path.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;
using Xunit;

namespace Shared.ScreenshotStorage.LocalDisk.Tests
{
	/// <summary>
	/// Reaches the plug-in as the host does: its container, the class found by the attribute key
	/// "LocalDisk", RegisterServices, Resolve.
	/// </summary>
	public class LocalDiskScreenshotStorageTests : IDisposable
	{
		private static readonly CancellationToken None = CancellationToken.None;
		/// <summary>
		/// The literal date-folder names in the watcher and missing-file tests must equal this date
		/// in yyyy-MM-dd form.
		/// </summary>
		private static readonly DateTime Date = new DateTime(2026, 12, 13);
		/// <summary>
		/// The folder is only named here, not created; tests that need it rely on the provider to
		/// create it.
		/// </summary>
		private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Events can arrive on other threads, so the queue must be safe to add to from there while
		/// Next blocks on it.
		/// </summary>
		private readonly BlockingCollection<ScreenshotStorageEntityChanged> _events = new BlockingCollection<ScreenshotStorageEntityChanged>();
		private readonly IContainer _container;
		private readonly IScreenshotStorageProvider _provider;
		private readonly ScreenshotDirectoryBuilder _directories;

		public LocalDiskScreenshotStorageTests()
		{
			_container = Host(_root);
			_provider = _container.Resolve<IScreenshotStorageProvider>();
			_directories = _container.Resolve<ScreenshotDirectoryBuilder>();
			// Every test subscribes, but only the tests that call StartObserving expect any
			// events.
			_provider.ObserveScreenshotStorageEntityChanges().Subscribe(_events.Add);
		}

		public void Dispose()
		{
			_container.Dispose();
			// Some tests never create the root, hence the existence check.
			if (Directory.Exists(_root))
				Directory.Delete(_root, true);
		}

		private static IContainer Host(string storageFolder)
		{
			var builder = new ContainerBuilder();
			// Multiple-user storage is on, so user 1 becomes a folder named "1" directly under the
			// root.
			builder.RegisterInstance(new ScreenshotStore(storageFolder, true));
			builder.RegisterType<ScreenshotDirectoryBuilder>();
			var pluginType = Assembly.Load("Shared.ScreenshotStorage.LocalDisk").GetTypes()
				.Single(t => t.GetCustomAttribute<ScreenshotStorageServiceProviderAttribute>()?.Name == "LocalDisk");
			((IScreenshotStorageServiceProvider)Activator.CreateInstance(pluginType)).RegisterServices(builder);
			return builder.Build();
		}

		private async Task<string> SaveAsync(string device, string name, byte[] bytes)
		{
			// Every save goes to user 1 and the fixed date; only the device and file name vary.
			var path = Path.Combine(_directories.BuildCaptureLevelDirectory(1, device, Date).Path, name);
			using (var stream = await _provider.OpenSaveScreenshotStreamAsync(path, None))
				await stream.WriteAsync(bytes, 0, bytes.Length);
			return path;
		}

		private ScreenshotStorageEntityChanged Next()
		{
			// The 10-second limit turns a missing event into a failed assertion rather than a hung
			// test.
			Assert.True(_events.TryTake(out var changed, 10000), "no change event arrived");
			return changed;
		}

		/// <summary>
		/// Skips events for other paths or of other kinds, such as repeated Changed events.
		/// </summary>
		private ScreenshotStorageEntityChanged Expect(ScreenshotStorageEntityChange change, string path)
		{
			while (true)
			{
				var changed = Next();
				// A Deleted event is matched on OldEntity, because the null-coalescing fallback
				// covers events that carry no NewEntity. Renamed is matched on its new path.
				if (changed.Change == change && (changed.NewEntity ?? changed.OldEntity).Path == path)
					return changed;
			}
		}

		[Fact]
		public void RegistersProviderAndResolverAsSingleInstances()
		{
			// Two resolutions giving the same object shows that both services are registered as
			// single instances.
			Assert.Same(_provider, _container.Resolve<IScreenshotStorageProvider>());
			Assert.Same(_container.Resolve<IScreenshotStoragePathResolver>(), _container.Resolve<IScreenshotStoragePathResolver>());
		}

		[Fact]
		public void ResolvesRelativePathsAndTheStorageRoot()
		{
			var resolver = _container.Resolve<IScreenshotStoragePathResolver>();
			// Relative paths resolve against the current directory; null and the empty string come
			// back unchanged.
			Assert.Equal(Path.GetFullPath("a/b"), resolver.ResolvePath("a/b"));
			Assert.Null(resolver.ResolvePath(null));
			Assert.Equal("", resolver.ResolvePath(""));
			using (var host = Host("relative/store"))
				Assert.Equal(Path.GetFullPath("relative/store"), host.Resolve<ScreenshotDirectoryBuilder>().BuildRootDirectory());
		}

		[Fact]
		public async Task EstablishesWritableRootOrCustomFolderLeavingNothingBehind()
		{
			await _provider.EstablishStorageEnvironmentAsync(null, None);
			// GetFileSystemEntries would throw if the root were missing, so this shows the call
			// created the folder and removed whatever it wrote to test it.
			Assert.Empty(Directory.GetFileSystemEntries(_root));

			var custom = Path.Combine(_root, "custom");
			await _provider.EstablishStorageEnvironmentAsync(custom, None);
			Assert.Empty(Directory.GetFileSystemEntries(custom));
		}

		[Fact]
		public async Task SavesIntoMissingFoldersAndOverwrites()
		{
			await SaveAsync("pc", "a.jpg", new byte[] { 1, 2, 3 });
			// The second save writes one byte over three. A result of exactly { 9 } shows the file
			// was truncated, not partly overwritten.
			var path = await SaveAsync("pc", "a.jpg", new byte[] { 9 });

			Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(path));
		}

		[Fact]
		public async Task ReadsPathSizeAndBytes()
		{
			var path = await SaveAsync("pc", "a.jpg", new byte[] { 1, 2, 3 });

			var screenshot = await _provider.GetScreenshotAsync(path, None);
			Assert.Equal((path, 3L), (screenshot.Path, screenshot.Size));
			using (var stream = await _provider.OpenDownloadScreenshotStreamAsync(path, None))
			using (var copy = new MemoryStream())
			{
				await stream.CopyToAsync(copy);
				Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
			}
		}

		[Fact]
		public async Task MissingScreenshotGivesNullAndItsDownloadThrows()
		{
			// None of these folders exist, so both lookup and delete must cope with a missing
			// parent as well as a missing file.
			var path = Path.Combine(_root, "1", "pc", "2026-12-13", "missing.jpg");

			Assert.Null(await _provider.GetScreenshotAsync(path, None));
			Assert.Null(await _provider.DeleteScreenshotAsync(path, None));
			// ThrowsAnyAsync also accepts derived types such as FileNotFoundException or
			// DirectoryNotFoundException.
			await Assert.ThrowsAnyAsync<IOException>(() => _provider.OpenDownloadScreenshotStreamAsync(path, None));
		}

		[Fact]
		public async Task BrowsesUsersDevicesDatesAndScreenshots()
		{
			var path = await SaveAsync("pc", "a.jpg", new byte[] { 1, 2 });
			var dateFolder = Path.GetDirectoryName(path);
			// "notes" is not a date and notes.txt is not a .jpg, so neither may appear in the
			// listings below.
			Directory.CreateDirectory(Path.Combine(_root, "1", "pc", "notes"));
			File.WriteAllText(Path.Combine(dateFolder, "notes.txt"), "x");

			Assert.Equal(new[] { Path.Combine(_root, "1") }, await _provider.GetUserLevelDirectoriesAsync(None));
			Assert.Equal(new[] { Path.Combine(_root, "1", "pc") }, await _provider.GetDeviceLevelDirectoriesAsync(1, None));
			Assert.Equal(new[] { dateFolder }, await _provider.GetCaptureLevelDirectoriesAsync(1, "pc", None));
			var files = await _provider.GetScreenshotLevelFilesAsync(1, "pc", Date, None);
			Assert.Equal(new[] { (path, 2L) }, files.Select(f => (f.Path, f.Size)));
			// An unknown user gives an empty array, not an exception.
			Assert.Empty(await _provider.GetDeviceLevelDirectoriesAsync(2, None));
		}

		[Fact]
		public async Task DeletesScreenshotsAndFolders()
		{
			var path = await SaveAsync("pc", "a.jpg", new byte[] { 1, 2 });

			var deleted = await _provider.DeleteScreenshotAsync(path, None);
			Assert.Equal((path, 2L), (deleted.Path, deleted.Size));
			Assert.False(File.Exists(path));
			// With assumeEmpty set, the delete succeeds here only because the screenshot was
			// removed first.
			Assert.True(await _provider.DeleteCaptureLevelDirectoryAsync(1, "pc", Date, true, None));
			Assert.False(Directory.Exists(Path.GetDirectoryName(path)));

			await SaveAsync("pc", "a.jpg", new byte[] { 1 });
			Assert.True(await _provider.DeleteDeviceLevelDirectoryAsync(1, "pc", None));
			Assert.False(Directory.Exists(Path.Combine(_root, "1", "pc")));
			await SaveAsync("pc", "a.jpg", new byte[] { 1 });
			Assert.True(await _provider.DeleteUserLevelDirectoryAsync(1, None));
			Assert.False(Directory.Exists(Path.Combine(_root, "1")));
			// Deleting a user folder that is already gone still reports true.
			Assert.True(await _provider.DeleteUserLevelDirectoryAsync(1, None));
		}

		[Fact]
		public async Task DeletingANonEmptyDateFolderAssumedEmptyFailsAndKeepsIt()
		{
			var path = await SaveAsync("pc", "a.jpg", new byte[] { 1 });

			// With assumeEmpty set, a date folder that still holds a file is not removed, and the
			// call returns false.
			Assert.False(await _provider.DeleteCaptureLevelDirectoryAsync(1, "pc", Date, true, None));
			Assert.True(File.Exists(path));
		}

		[Fact]
		public void ReportsCreatedChangedRenamedAndDeletedEntities()
		{
			_provider.StartObservingScreenshotStorageEntityChanges(_root);
			// A second start must not throw. Any duplicate events it caused would be skipped by
			// Expect.
			_provider.StartObservingScreenshotStorageEntityChanges(_root);
			var user = Path.Combine(_root, "1");
			var device = Path.Combine(user, "pc");
			var date = Path.Combine(device, "2026-12-13");
			var file = Path.Combine(date, "a.jpg");
			var renamed = Path.Combine(date, "b.jpg");

			// Each level is created one at a time, so each Created event can be checked for the
			// entity type that its depth gives: user, device, date, file.
			Directory.CreateDirectory(user);
			Assert.IsType<UserDirectory>(Expect(ScreenshotStorageEntityChange.Created, user).NewEntity);
			Directory.CreateDirectory(device);
			Assert.IsType<DeviceDirectory>(Expect(ScreenshotStorageEntityChange.Created, device).NewEntity);
			Directory.CreateDirectory(date);
			Assert.IsType<CaptureDirectory>(Expect(ScreenshotStorageEntityChange.Created, date).NewEntity);
			File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
			Assert.IsType<CaptureFile>(Expect(ScreenshotStorageEntityChange.Created, file).NewEntity);
			// An earlier Changed event may come before the bytes are written; one must carry the full size.
			while (((CaptureFile)Expect(ScreenshotStorageEntityChange.Changed, file).NewEntity).Size != 3)
			{
			}
			File.Move(file, renamed);
			// A rename is reported under the new path, with the old path kept in OldEntity.
			Assert.Equal(file, Expect(ScreenshotStorageEntityChange.Renamed, renamed).OldEntity.Path);
			File.Delete(renamed);
			// The file is gone by the time of the event, so the deleted entity has no size.
			Assert.Null(((CaptureFile)Expect(ScreenshotStorageEntityChange.Deleted, renamed).OldEntity).Size);
		}

		[Fact]
		public async Task WatcherDropsIgnoreFilesAndPathsThatDoNotParse()
		{
			_provider.StartObservingScreenshotStorageEntityChanges(_root);
			var user = Path.Combine(_root, "1");
			Directory.CreateDirectory(user);
			Expect(ScreenshotStorageEntityChange.Created, user);

			// The check's file in a user folder would otherwise stand for a device folder.
			await _provider.EstablishStorageEnvironmentAsync(user, None);
			// "notes" and "1.jpg" fail the numeric user-folder check, so neither raises an event.
			// The first event to arrive must therefore be for folder "2".
			Directory.CreateDirectory(Path.Combine(_root, "notes"));
			File.WriteAllText(Path.Combine(_root, "1.jpg"), "x");
			Directory.CreateDirectory(Path.Combine(_root, "2"));

			Assert.Equal(Path.Combine(_root, "2"), Next().NewEntity.Path);
		}

		[Fact]
		public void WatcherStaysQuietAfterStop()
		{
			_provider.StartObservingScreenshotStorageEntityChanges(_root);
			_provider.StopObservingScreenshotStorageEntityChanges();
			// This folder is created while observing is stopped, so its event must never arrive.
			// After the restart, "2" must be the first event.
			Directory.CreateDirectory(Path.Combine(_root, "1"));
			_provider.StartObservingScreenshotStorageEntityChanges(_root);
			Directory.CreateDirectory(Path.Combine(_root, "2"));

			Assert.Equal(Path.Combine(_root, "2"), Next().NewEntity.Path);
		}
	}
}
