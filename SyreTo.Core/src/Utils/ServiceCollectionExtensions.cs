using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace SyreTo.Core.Utils
{
    /// <summary>
    /// Extension methods for safe DI registration that prevents duplicate registrations.
    /// Throws helpful exceptions when attempting to register duplicate services
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers a singleton service, throwing an exception if already registered.
        /// </summary>
        public static IServiceCollection AddSingletonUnique<TService, TImplementation>(
            this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
        {
            // Shared rule for all singleton overloads: any existing registration of the service
            // type, whatever its implementation or lifetime, causes a throw.
            if (services == null) throw new ArgumentNullException(nameof(services));

            // This is a linear scan of all descriptors, so registration cost grows with the
            // collection size.
            if (services.Any(sd => sd.ServiceType == typeof(TService)))
            {
                throw new InvalidOperationException(
                    $"[AddSingletonUnique] {typeof(TService).Name} is already registered. " +
                    "Duplicate singleton registration is not allowed — check DI setup.");
            }

            // Done only after the check, so the collection is left unchanged when a duplicate
            // throws.
            return services.AddSingleton<TService, TImplementation>();
        }

        /// <summary>
        /// Registers a singleton instance, throwing an exception if already registered.
        /// </summary>
        public static IServiceCollection AddSingletonUnique<TService>(
            this IServiceCollection services,
            TService instance)
            where TService : class
        {
            if (services == null) throw new ArgumentNullException(nameof(services));

            if (services.Any(sd => sd.ServiceType == typeof(TService)))
            {
                throw new InvalidOperationException(
                    $"[AddSingletonUnique] {typeof(TService).Name} is already registered. " +
                    "Duplicate singleton registration is not allowed — check DI setup.");
            }

            // A null instance is passed on as is; what happens then is decided by the library's
            // AddSingleton.
            return services.AddSingleton<TService>(instance);
        }

        /// <summary>
        /// Registers a singleton factory, throwing an exception if already registered.
        /// </summary>
        public static IServiceCollection AddSingletonUnique<TService>(
            this IServiceCollection services,
            Func<IServiceProvider, TService> factory)
            where TService : class
        {
            if (services == null) throw new ArgumentNullException(nameof(services));

            if (services.Any(sd => sd.ServiceType == typeof(TService)))
            {
                throw new InvalidOperationException(
                    $"[AddSingletonUnique] {typeof(TService).Name} is already registered. " +
                    "Duplicate singleton registration is not allowed — check DI setup.");
            }

            return services.AddSingleton<TService>(factory);
        }

        /// <summary>
        /// Registers a singleton service type, throwing an exception if already registered.
        /// </summary>
        public static IServiceCollection AddSingletonUnique(
            this IServiceCollection services,
            Type serviceType,
            Type implementationType)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            if (serviceType == null) throw new ArgumentNullException(nameof(serviceType));
            if (implementationType == null) throw new ArgumentNullException(nameof(implementationType));

            if (services.Any(sd => sd.ServiceType == serviceType))
            {
                throw new InvalidOperationException(
                    $"[AddSingletonUnique] {serviceType.Name} is already registered. " +
                    "Duplicate singleton registration is not allowed — check DI setup.");
            }

            // A descriptor is built by hand because the non-generic path has no type constraints,
            // so a mismatched implementation type is accepted here.
            var descriptor = ServiceDescriptor.Singleton(serviceType, implementationType);
            services.Add(descriptor);
            return services;
        }

        /// <summary>
        /// Registers a transient service, skipping if already registered with identical types.
        /// For ViewModels and stateful non-singleton services.
        /// </summary>
        public static IServiceCollection AddTransientUnique<TService, TImplementation>(
            this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
        {
            // Transient and scoped overloads skip silently instead of throwing, and only when both
            // service and implementation types match; the same service with another implementation
            // is still added.
            if (services == null) throw new ArgumentNullException(nameof(services));

            // Skips only an exact pairing, so a repeated call does not add the same entry twice.
            if (!services.Any(sd => sd.ServiceType == typeof(TService) &&
                                    sd.ImplementationType == typeof(TImplementation)))
            {
                return services.AddTransient<TService, TImplementation>();
            }

            return services;
        }

        /// <summary>
        /// Registers a transient service type, skipping if already registered with identical types.
        /// </summary>
        public static IServiceCollection AddTransientUnique(
            this IServiceCollection services,
            Type serviceType,
            Type implementationType)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            if (serviceType == null) throw new ArgumentNullException(nameof(serviceType));
            if (implementationType == null) throw new ArgumentNullException(nameof(implementationType));

            if (!services.Any(sd => sd.ServiceType == serviceType &&
                                    sd.ImplementationType == implementationType))
            {
                return services.AddTransient(serviceType, implementationType);
            }

            return services;
        }

        /// <summary>
        /// Registers a transient factory, skipping if already registered.
        /// </summary>
        public static IServiceCollection AddTransientUnique<TService>(
            this IServiceCollection services,
            Func<IServiceProvider, TService> factory)
            where TService : class
        {
            // Any existing factory for the type counts as a match, so a second, different factory
            // is ignored.
            if (services == null) throw new ArgumentNullException(nameof(services));

            // For transient with factory, just check if there's already a factory registration for this type
            if (!services.Any(sd => sd.ServiceType == typeof(TService) &&
                                    sd.ImplementationFactory != null))
            {
                return services.AddTransient<TService>(factory);
            }

            return services;
        }

        /// <summary>
        /// Registers a scoped service, skipping if already registered with the same type.
        /// </summary>
        public static IServiceCollection AddScopedUnique<TService, TImplementation>(
            this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
        {
            // A transient or singleton registration with the same pair also counts, so the scoped
            // one is then skipped.
            if (services == null) throw new ArgumentNullException(nameof(services));

            if (!services.Any(sd => sd.ServiceType == typeof(TService) &&
                                    sd.ImplementationType == typeof(TImplementation)))
            {
                return services.AddScoped<TService, TImplementation>();
            }

            return services;
        }

        /// <summary>
        /// Registers a scoped service type, skipping if already registered with identical types.
        /// </summary>
        public static IServiceCollection AddScopedUnique(
            this IServiceCollection services,
            Type serviceType,
            Type implementationType)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            if (serviceType == null) throw new ArgumentNullException(nameof(serviceType));
            if (implementationType == null) throw new ArgumentNullException(nameof(implementationType));

            // Same matching rule as the generic scoped overload, but takes Type arguments with no
            // compile-time check that the implementation fits.
            if (!services.Any(sd => sd.ServiceType == serviceType &&
                                    sd.ImplementationType == implementationType))
            {
                return services.AddScoped(serviceType, implementationType);
            }

            return services;
        }

    }
}
