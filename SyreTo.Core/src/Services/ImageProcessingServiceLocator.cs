using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SyreTo.Core.Interfaces;

namespace SyreTo.Core.Services;

/// <summary>
/// Utility class to locate and instantiate all IPhotoProcessingService implementations in the assembly.
/// </summary>
public static class ImageProcessingServiceLocator
{
    /// <summary>
    /// Finds all non-abstract classes implementing IPhotoProcessingService in the provided assemblies.
    /// </summary>
    public static IEnumerable<Type> GetServiceTypes(params Assembly[] assemblies)
    {
        // Null or empty input falls back to the executing assembly; GetTypes throws
        // ReflectionTypeLoadException if any type cannot load.
        return (assemblies == null || assemblies.Length == 0 ? [Assembly.GetExecutingAssembly()] : assemblies)
            .SelectMany(a => a.GetTypes())
            .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IPhotoProcessingService).IsAssignableFrom(t));
    }

    /// <summary>
    /// Instantiates all service implementations using their default constructors.
    /// </summary>
    [Obsolete("Use DI container for service instantiation. Services now require constructor injection.")]
    public static List<IPhotoProcessingService> CreateServices(params Assembly[] assemblies)
    {
        List<IPhotoProcessingService> services = [];
        // Only public parameterless constructors qualify, so services needing constructor
        // injection are skipped silently.
        foreach (Type type in GetServiceTypes(assemblies)
                     .Where(t => t.GetConstructor(Type.EmptyTypes) != null))
        {
            if (Activator.CreateInstance(type) is IPhotoProcessingService service)
            {
                services.Add(service);
            }
        }
        return services;
    }
}
