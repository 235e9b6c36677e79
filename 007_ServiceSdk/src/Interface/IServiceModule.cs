/*
 * Contract for a disposable module that lists the dependency-injection service descriptors it adds
 * to a container.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;

namespace Service.Sdk.Interface
{
    [PublicAPI]
    public interface IServiceModule : IDisposable
    {
        [PublicAPI]
        IEnumerable<ServiceDescriptor> GetServices();
    }
}
