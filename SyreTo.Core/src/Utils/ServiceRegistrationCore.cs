/*
 * Registers the core services in a dependency injection container in two stages: first services
 * that need no settings, then services built from a loaded settings object. Most entries go
 * through the AddSingletonUnique and AddTransientUnique helpers. Interface aliases use
 * TryAddSingleton with a factory that returns the concrete singleton, so the interface and the
 * class resolve to the same object. Processing service types are found by reflection and
 * registered both under IPhotoProcessingService and as their own type.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator.Configuration;
using SyreTo.Core.Services.Search;
using SyreTo.Core.Services.Telemetry;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.CodeDom;
using System.Reflection;
using System.Reflection.Emit;

#pragma warning disable IDE0290 // Use primary constructor
namespace SyreTo.Core.Utils
{
	public static class ServiceRegistrationCore
	{

		public static void RegisterNonSettingDependantServices (
			IServiceCollection services )
		{
			services.AddSingletonUnique<ILicenseService, LicenseService>( );

			services.AddSingletonUnique<LiveGallerySettingsService, LiveGallerySettingsService>( );
			services.AddSingletonUnique<ILiveGallerySettingsService, LiveGallerySettingsService>( );

			// The logger is taken from a static instance when the service is resolved, and
			// resolving it before that instance is initialised throws InvalidOperationException.
			services.TryAddSingleton<ILiveGalleryLogger> (
				_ => LiveGalleryLogger.Instance
					 ?? throw new InvalidOperationException (
						 $"LiveGalleryLogger not initialised" ) );

			// Searches the assembly that defines ImageProcessingServiceLocator, and falls back to
			// the executing assembly.
			Assembly? entry = Assembly.GetAssembly ( typeof ( ImageProcessingServiceLocator ) ) ?? Assembly.GetExecutingAssembly( );

			var orchestratorTypes = ImageProcessingServiceLocator.GetServiceTypes ( [ entry ] );
			foreach ( Type type in orchestratorTypes ) {
				// Each type is added twice: as an IPhotoProcessingService, so all of them can be
				// resolved as one set, and as itself, so each can be resolved directly.
				services.AddTransientUnique ( typeof ( IPhotoProcessingService ), type );
				services.AddTransientUnique ( type, type );
			}

			LiveGalleryLogger.Instance?.LogInformation (
				$"Non-setting dependent services registered successfully." );

			services.AddSingletonUnique<OrchestratorConfiguration, OrchestratorConfiguration> ( );
		}


		public static void RegisterSettingDependantServices (
			IServiceCollection services,
			LiveGallerySettings settings,
			IMigrationSettingsPathProvider? migrationSettingsPathProvider = null )
		{
			// Singletons Setting-Dependant

			services.AddSingletonUnique<LiveGallerySettings> ( settings );
			services.AddSingletonUnique<ITelemetryService, TelemetryService>( );

			// Called during registration, before any service is resolved, using the same settings
			// that the context factory receives.
			SyreTo_DbContextFactory.EnableWalMode ( settings );
			services.AddSingletonUnique<IDbContextFactory<SyreTo_DbContext>> (
				provider => new SyreTo_DbContextFactory ( settings ) );

			// Once SizeLimit is set, MemoryCache rejects any entry that does not declare a Size.
			// The limit is counted in whatever units the entries declare, and compaction removes
			// 25% when the limit is exceeded.
			services.AddSingletonUnique<IMemoryCache> (
				provider => new MemoryCache (
					new MemoryCacheOptions {
						SizeLimit = 50 * 1024 * 1024,        // ~50MB in your SizeLimit units
						CompactionPercentage = 0.25,         // start removing 25% when over limit
						ExpirationScanFrequency = TimeSpan.FromMinutes ( 2 )
					} ) );

			services.AddSingletonUnique<ISearchService, SearchService>( );
			services.AddSingletonUnique<DatabaseService, DatabaseService>( );
			// Forwards IImageRepository to the DatabaseService singleton, so both names share one
			// instance.
			services.TryAddSingleton<IImageRepository> (
				provider =>
					provider.GetRequiredService<DatabaseService>( ) );

			// Built by a factory so it can receive the captured migration path provider and the
			// literal false, neither of which the container can supply.
			services.AddSingletonUnique<LiveGalleryManager> ( provider =>
				new LiveGalleryManager (
					provider.GetRequiredService<LiveGallerySettings>( ),
					provider.GetRequiredService< ITelemetryService>( ),
					provider.GetRequiredService<ILiveGalleryLogger>( ),
					false ,
					migrationSettingsPathProvider ) );

			services.TryAddSingleton<ILiveGalleryManager> (
				provider =>
					provider.GetRequiredService<LiveGalleryManager>( ) );

			// The repository passed here resolves through IImageRepository to the DatabaseService
			// singleton.
			services.AddSingletonUnique<ServiceOrchestrator> ( provider =>
				new ServiceOrchestrator (
					provider.GetRequiredService<IImageRepository>( ),
					provider.GetRequiredService<LiveGallerySettings>( ),
					provider.GetRequiredService<ILiveGalleryLogger>( ),
					provider.GetRequiredService<ITelemetryService>( ) ) );

			services.TryAddSingleton<IServiceOrchestrator> (
				provider =>
					provider.GetRequiredService<ServiceOrchestrator>( ) );

			services.AddSingletonUnique<TelemetryService, TelemetryService>( );

			LiveGalleryLogger.Instance?.LogInformation (
				$"Setting-dependent services registered successfully." );
		}
	}
}
#pragma warning restore IDE0290 // Use primary constructor
