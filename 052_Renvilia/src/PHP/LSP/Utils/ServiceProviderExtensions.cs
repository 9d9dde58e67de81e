#nullable enable

using System;
using System.ComponentModel.Design;

namespace Renvilia.PHP.LSP.Utils
{
    /// <summary>
    /// Extensions providing services of known type.
    /// </summary>
    public static class ServiceProviderExtensions
    {
        /// <summary>
        /// Gets the service of type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">Type of service to be provided.</typeparam>
        /// <param name="services">A <see cref="IServiceProvider"/> to provide the service.</param>
        /// <returns>Instance of service, can be <c>null</c>.</returns>
        public static T? GetService<T>(this IServiceProvider services)
        {
            // Checked here because an extension method can be called on a null receiver.
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // The cast accepts null, so an unregistered service yields null instead of an
            // exception.
            return (T?)services.GetService(typeof(T));
        }

        /// <summary>
        /// Gets the service of type <typeparamref name="T"/> or throws an exception in case it cannot be provided.
        /// </summary>
        /// <typeparam name="T">Type of service to be provided.</typeparam>
        /// <param name="services">A <see cref="IServiceProvider"/> to provide the service.</param>
        /// <returns>A service provided by the <paramref name="services"/>.</returns>
        public static T GetServiceOrThrow<T>(this IServiceProvider services) where T : notnull
        {
            // Delegates so the null-receiver check applies here too.
            var service = GetService<T>(services);
            if (service == null)
            {
                // Turns a missing registration into an error naming the requested type.
                throw new InvalidOperationException($"{typeof(T)} cannot be resolved.");
            }
            return service;
        }

        /// <summary>
        /// Attempts to resolve a service of type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">Service type.</typeparam>
        /// <param name="services">A <see cref="IServiceProvider"/> to provide the service.</param>
        /// <param name="service">The resolved service or <c>null</c>.</param>
        /// <returns><c>true</c> when service was resolved.</returns>
        /// <remarks>Does not throw an exception when service is not available.</remarks>
        public static bool TryGetService<T>(this IServiceProvider services, out T? service)
            => null != (service = GetService<T>(services));

        /// <summary>
        /// Adds given service instance into the service container collection.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serviceContainer"></param>
        /// <param name="service"></param>
        public static void AddService<T>(this IServiceContainer serviceContainer, T service)
        {
            // The last argument, true, asks IServiceContainer to promote the service to parent
            // containers; the key is the static type T, not the runtime type of the instance.
            serviceContainer.AddService(typeof(T), service, true);
        }
    }
}
