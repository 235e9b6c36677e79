using System;

namespace WaiterServer
{
    /// <summary>
    /// Base of the attributes that AddAll reads: with a service type the class is registered under
    /// that type, otherwise under itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public abstract class ServiceLifeTimeAttribute : Attribute
    {
        protected ServiceLifeTimeAttribute() { }

        protected ServiceLifeTimeAttribute(Type serviceType) => ServiceType = serviceType;

        public Type ServiceType { get; }
    }

    /// <summary>Registers the class as a singleton.</summary>
    public class SingletonAttribute : ServiceLifeTimeAttribute
    {
        public SingletonAttribute() { }

        public SingletonAttribute(Type serviceType) : base(serviceType) { }
    }

    /// <summary>Registers the class as transient.</summary>
    public class TransientAttribute : ServiceLifeTimeAttribute
    {
        public TransientAttribute() { }

        public TransientAttribute(Type serviceType) : base(serviceType) { }
    }
}
