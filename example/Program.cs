// Example host: does the host's part for the LocalDisk plug-in on the command line's input.
using System.Globalization;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;

// At least one file must follow the three fixed arguments, because args[3] is later treated as the
// first saved screenshot, then downloaded and deleted.
if (args.Length < 4)
{
	Console.Error.WriteLine("usage: STORAGE_FOLDER USER_ID DEVICE_ID FILE...");
	return 1;
}

// A user id that is not an integer throws a FormatException here, before any storage is touched.
var userId = int.Parse(args[1], CultureInfo.InvariantCulture);
var none = CancellationToken.None;
var builder = new ContainerBuilder();
// Passing true selects multiple-user storage, so screenshots go to
// root/userId/deviceId/yyyy-MM-dd.
builder.RegisterInstance(new ScreenshotStore(args[0], true));
builder.RegisterType<ScreenshotDirectoryBuilder>();
// Single throws unless exactly one type in the assembly carries the attribute named "LocalDisk".
// RegisterServices must supply IScreenshotStorageProvider and the IScreenshotStoragePathResolver
// that ScreenshotDirectoryBuilder takes in its constructor. Otherwise the Resolve calls below
// fail.
var pluginType = Assembly.Load("Shared.ScreenshotStorage.LocalDisk").GetTypes()
	.Single(t => t.GetCustomAttribute<ScreenshotStorageServiceProviderAttribute>()?.Name == "LocalDisk");
((IScreenshotStorageServiceProvider)Activator.CreateInstance(pluginType)!).RegisterServices(builder);
using var container = builder.Build();
var storage = container.Resolve<IScreenshotStorageProvider>();
var directories = container.Resolve<ScreenshotDirectoryBuilder>();

await storage.EstablishStorageEnvironmentAsync(null, none);
var root = directories.BuildRootDirectory();
Console.WriteLine($"Storage root: {root}");
// The subscription comes before StartObserving so that no change is missed. Lines are printed from
// whatever thread the provider raises events on.
using var subscription = storage.ObserveScreenshotStorageEntityChanges()
	.Subscribe(c => Console.WriteLine($"Event {c.Change}: {c.OldEntity} -> {c.NewEntity}"));
storage.StartObservingScreenshotStorageEntityChanges(root);

// The dated folder need not exist: saving through the provider creates missing folders, as the
// tests check.
var dateFolder = directories.BuildCaptureLevelDirectory(userId, args[2], DateTime.Today).Path;
foreach (var file in args.Skip(3))
{
	var target = Path.Combine(dateFolder, Path.GetFileName(file));
	using (var source = File.OpenRead(file))
	using (var stream = await storage.OpenSaveScreenshotStreamAsync(target, none))
		await source.CopyToAsync(stream);
	Console.WriteLine($"Saved {target}");
}

// Each level's folder name is parsed back into the id or date that the next call needs. A user
// folder whose name is not an integer makes int.Parse throw.
foreach (var user in await storage.GetUserLevelDirectoriesAsync(none))
{
	Console.WriteLine($"User {user}");
	var id = int.Parse(Path.GetFileName(user), CultureInfo.InvariantCulture);
	foreach (var device in await storage.GetDeviceLevelDirectoriesAsync(id, none))
	{
		Console.WriteLine($"  Device {device}");
		var deviceId = Path.GetFileName(device);
		foreach (var date in await storage.GetCaptureLevelDirectoriesAsync(id, deviceId, none))
		{
			Console.WriteLine($"    Date {date}");
			var day = DateTime.ParseExact(Path.GetFileName(date), CaptureDirectory.DateFormat, CultureInfo.InvariantCulture);
			foreach (var screenshot in await storage.GetScreenshotLevelFilesAsync(id, deviceId, day, none))
				Console.WriteLine($"      Screenshot {screenshot.Path} ({screenshot.Size} bytes)");
		}
	}
}

// This rebuilds the path that the loop above gave args[3].
var first = Path.Combine(dateFolder, Path.GetFileName(args[3]));
using (var download = new MemoryStream())
{
	using (var stream = await storage.OpenDownloadScreenshotStreamAsync(first, none))
		await stream.CopyToAsync(download);
	Console.WriteLine($"Downloaded {download.Length} bytes; GetScreenshotAsync gives {(await storage.GetScreenshotAsync(first, none))?.Size} bytes");
}

var deleted = await storage.DeleteScreenshotAsync(first, none);
Console.WriteLine($"Deleted {deleted?.Path} ({deleted?.Size} bytes)");

// The pause gives the watcher time to print the delete event before observing stops.
await Task.Delay(500);
storage.StopObservingScreenshotStorageEntityChanges();
return 0;
