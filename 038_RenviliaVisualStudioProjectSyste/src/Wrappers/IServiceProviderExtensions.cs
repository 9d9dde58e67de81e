/*
 * Typed service lookup helpers over IServiceProvider that return null instead of failing. The
 * result is null when the lookup throws, including on a null provider, or when the returned object
 * does not implement the requested interface.
 */
using System;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    internal static class IServiceProviderExtensions
    {
        /// <summary>
        /// Looks up and casts with the same type.
        /// </summary>
        public static InterfaceType GetService<InterfaceType>(this IServiceProvider sp)
            where InterfaceType : class
        {
            InterfaceType serviceObject = null;

            try
            {
                serviceObject = sp.GetService(typeof(InterfaceType)) as InterfaceType;

                return serviceObject;
            }
            catch
            {
                return serviceObject;
            }
        }

        /// <summary>
        /// Looks up by ServiceType and casts to InterfaceType, for services registered under one
        /// type but used through another.
        /// </summary>
        public static InterfaceType GetService<InterfaceType, ServiceType>(this IServiceProvider sp)
            where InterfaceType : class
            where ServiceType : class
        {
            InterfaceType serviceObject = null;

            try
            {
                serviceObject = sp.GetService(typeof(ServiceType)) as InterfaceType;

                return serviceObject;
            }
            catch
            {
                return serviceObject;
            }
        }
    }
}
