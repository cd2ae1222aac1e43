/*
 * Registers the local disk storage provider and path resolver with Autofac in a service provider
 * marked with the "LocalDisk" attribute.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;

namespace Shared.ScreenshotStorage.LocalDisk
{
	[ScreenshotStorageServiceProvider("LocalDisk")]
	public class LocalDiskScreenshotStorageServiceProvider : IScreenshotStorageServiceProvider
	{
		public void RegisterServices(ContainerBuilder builder)
		{
			// SingleInstance gives one provider, and so one file watcher and change stream, shared
			// by every consumer.
			builder.RegisterType<LocalDiskScreenshotStorageProvider>().As<IScreenshotStorageProvider>().SingleInstance();
			builder.RegisterType<LocalDiskScreenshotStoragePathResolver>().As<IScreenshotStoragePathResolver>().SingleInstance();
		}
	}
}
