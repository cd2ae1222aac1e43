/*
 * Turns file system notifications under one directory tree into ScreenshotStorageEntityChanged
 * events pushed through a single subject. SetObservationDirectory disposes any previous watcher,
 * creates the directory if needed, and starts a recursive FileSystemWatcher. Its four handlers
 * skip names ending in the test extension, parse the path against the observed root, and publish
 * only paths that parse. Created and Changed events carry only the new entity, Deleted only the
 * old one, and Renamed both.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;

namespace Shared.ScreenshotStorage.LocalDisk
{
	internal class LocalDiskScreenshotFileWatcher
	{
		/// <summary>
		/// Created once and never replaced, so a subscription taken from Observe keeps receiving
		/// events across every later SetObservationDirectory call; it is disposed only in Dispose.
		/// </summary>
		private readonly Subject<ScreenshotStorageEntityChanged> _changeSubject = new Subject<ScreenshotStorageEntityChanged>();
		private readonly bool _isMultipleUserStorage;
		/// <summary>
		/// Wrapped in a lambda per event, so the parser gets a deferred size lookup rather than a
		/// size read up front.
		/// </summary>
		private readonly Func<string, long> _getFileSizeOrZero;
		private FileSystemWatcher _fileSystemWatcher;
		/// <summary>
		/// Absolute root handed to the parser with every event path; it is set before the new
		/// watcher is created and enabled.
		/// </summary>
		private string _observedDirectory;

		public LocalDiskScreenshotFileWatcher(bool isMultipleUserStorage, Func<string, long> getFileSizeOrZero)
		{
			_isMultipleUserStorage = isMultipleUserStorage;
			_getFileSizeOrZero = getFileSizeOrZero;
		}

		public IObservable<ScreenshotStorageEntityChanged> Observe()
		{
			return _changeSubject;
		}

		public void SetObservationDirectory(string directory)
		{
			// Disposing the old watcher first means at most one watcher feeds the subject at a
			// time.
			Disable();

			var directoryInfo = new DirectoryInfo(directory);

			// FileSystemWatcher's constructor throws for a directory that does not exist, so a
			// missing one is created first, with retry.
			if (!directoryInfo.Exists)
				IOHelper.PerformIOActionWithRetry(directoryInfo.Create);
			
			_observedDirectory = directoryInfo.FullName;

			_fileSystemWatcher = new FileSystemWatcher(_observedDirectory);
			_fileSystemWatcher.Created += OnFileCreated;
			_fileSystemWatcher.Changed += OnFileChanged;
			_fileSystemWatcher.Deleted += OnFileDeleted;
			_fileSystemWatcher.Renamed += OnFileRenamed;
			// Size is included so that writes growing an existing file raise Changed, not only
			// creations, deletions and renames.
			_fileSystemWatcher.NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.Size;
			_fileSystemWatcher.IncludeSubdirectories = true;
			// Enabled last, after handlers and filters are in place.
			_fileSystemWatcher.EnableRaisingEvents = true;
		}

		public void Disable()
		{
			_fileSystemWatcher?.Dispose();
			_fileSystemWatcher = null;
		}

		private void OnFileCreated(object sender, FileSystemEventArgs e)
		{
			// Writability probe files created by CreateDirectory are skipped so they never surface
			// as entities.
			if (IsTestFile(e.Name))
				return;
			
			if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(
				_observedDirectory, 
				e.FullPath, 
				() => _getFileSizeOrZero(e.FullPath),
				_isMultipleUserStorage,
				out var entity))
				return;

			_changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Created, null, entity));
		}

		private void OnFileChanged(object sender, FileSystemEventArgs e)
		{
			if (IsTestFile(e.Name))
				return;
			
			if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(
				_observedDirectory,
				e.FullPath,
				() => _getFileSizeOrZero(e.FullPath),
				_isMultipleUserStorage,
				out var entity))
				return;

			_changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Changed, null, entity));
		}

		private void OnFileDeleted(object sender, FileSystemEventArgs e)
		{
			if (IsTestFile(e.Name))
				return;
			
			// A deleted file can no longer be measured, so the size lookup yields null instead of
			// calling _getFileSizeOrZero.
			if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(
				_observedDirectory,
				e.FullPath,
				() => null,
				_isMultipleUserStorage,
				out var entity))
				return;

			_changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Deleted, entity, null));
		}

		private void OnFileRenamed(object sender, RenamedEventArgs e)
		{
			if (IsTestFile(e.Name))
				return;

			// The old path is parsed with a size lookup on the new path, since the file now lives
			// there. If either path fails to parse, no event is raised, so a rename into or out of
			// the recognised layout is not reported.
			if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(
				_observedDirectory,
				e.OldFullPath,
				() => _getFileSizeOrZero(e.FullPath),
				_isMultipleUserStorage,
				out var oldEntity))
				return;
			
			if (!ScreenshotStorageEntityParser.TryParseAsScreenshotStorageEntity(
				_observedDirectory,
				e.FullPath,
				() => _getFileSizeOrZero(e.FullPath),
				_isMultipleUserStorage,
				out var newEntity))
				return;

			_changeSubject.OnNext(new ScreenshotStorageEntityChanged(ScreenshotStorageEntityChange.Renamed, oldEntity, newEntity));
		}

		private bool IsTestFile(string fileName)
		{
			return fileName.EndsWith(LocalDiskScreenshotStorageHelper.TestFileExtension, StringComparison.InvariantCultureIgnoreCase);
		}

		public void Dispose()
		{
			// Disabling first stops new events from reaching the subject before it is disposed.
			Disable();
			_changeSubject?.Dispose();
		}
	}
}
