/*
 * Tells Nancy which loaded assemblies to scan: those whose full name, lowercased, contains "nancy"
 * or "waiter". The list is built on the first call and then reused, so assemblies loaded after
 * that call are never scanned.
 */
using Nancy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WaiterServer.SelfHost.WebAdmin
{
    public class PluginAssemblyCatalog : IAssemblyCatalog
    {
        /// <summary>
        /// Static, so every catalog instance shares one list, and it lasts for the lifetime of the
        /// process.
        /// </summary>
        static IReadOnlyCollection<Assembly> _assemblies;

        public IReadOnlyCollection<Assembly> GetAssemblies()
        {
            return _assemblies ?? (_assemblies = GetNancyOrWaiterAssemblies());
        }

        private static IReadOnlyCollection<Assembly> GetNancyOrWaiterAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                    .Where(NancyOrWaiterAssembly)
                    .ToList();
        }

        private static bool NancyOrWaiterAssembly(Assembly assembly)
        {
            string assemblyName = assembly.FullName.ToLower();
            return assemblyName.Contains("nancy") || assemblyName.Contains("waiter");
        }
    }
}
