/*
 * Marks a class for singleton registration, optionally under a given service type.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace WaiterServer
{
    public class SingletoneAttribute : ServiceLifeTimeAttribute
    {
        public SingletoneAttribute() { }

        public SingletoneAttribute(Type serviceType) : base(serviceType) { }
    }
}
