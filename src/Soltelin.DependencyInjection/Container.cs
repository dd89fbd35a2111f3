/*
 * Resolves a service of type T from an Autofac container, an IServiceProvider, or both, through
 * one shared instance whose two sources callers set before calling Resolve.
 */
using Autofac;
using System;

namespace Soltelin.DependencyInjection
{
    public class ContainerManager
    {
        /// <summary>
        /// Gets or sets the Application Container.
        /// </summary>
        public IContainer ApplicationContainer { get; set; }

        /// <summary>
        /// Gets or sets the Service Provider container.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        public T Resolve<T>()
        {
            T result = default(T);

            // With neither source set there is nowhere to look, so this throws instead of
            // returning default.
            if (ApplicationContainer == null && ServiceProvider == null)
            {
                throw new Exception($"Unable to resolve service. Neither Application Container nor Service Provider have been configured.");
            }

            // Autofac is used when it is the only source or T is registered there; with both set
            // and T unregistered, lookup goes straight to ServiceProvider.
            if (ApplicationContainer != null && (ServiceProvider == null || ApplicationContainer.IsRegistered<T>()))
            {
                result = ApplicationContainer.Resolve<T>();
            }


            if (result == null && ServiceProvider != null)
            {
                // GetService yields null for an unregistered type, so Resolve can return null.
                result = (T)this.ServiceProvider.GetService(typeof(T));
            }

            return result;
        }

        public static ContainerManager Instance { get => InstanceManager.instance; }

        /// <summary>
        /// The nested static class holds the single instance that Instance returns.
        /// </summary>
        private static class InstanceManager
        {
            public static ContainerManager instance = new ContainerManager();
        }
    }
}
