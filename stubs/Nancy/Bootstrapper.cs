// Stand-in for Nancy 2's bootstrapper side (DefaultNancyBootstrapper and its hooks, assembly and type
// catalogs, root path, internal configuration, TinyIoC container, pipelines, diagnostics hook):
// it finds the modules in the catalog's assemblies and builds them per request from its container.
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using Nancy.ViewEngines;

namespace Nancy
{
    public interface IAssemblyCatalog
    {
        IReadOnlyCollection<Assembly> GetAssemblies();
    }

    public interface ITypeCatalog
    {
        IReadOnlyCollection<Type> GetTypesAssignableTo(Type type);
    }

    public interface IRootPathProvider
    {
        string GetRootPath();
    }

    public abstract class DefaultNancyBootstrapper : INancyBootstrapper
    {
        private readonly TinyIoCContainer _container = new TinyIoCContainer();
        private IReadOnlyCollection<Type> _moduleTypes;
        private IViewLocationProvider _viewLocationProvider;

        protected virtual IAssemblyCatalog AssemblyCatalog => new AppDomainAssemblyCatalog();
        protected virtual IRootPathProvider RootPathProvider => new AppDomainRootPathProvider();
        protected virtual Func<ITypeCatalog, NancyInternalConfiguration> InternalConfiguration => NancyInternalConfiguration.WithOverrides(_ => { });

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        public void Initialise()
        {
            var typeCatalog = new TypeCatalog(AssemblyCatalog);
            var configuration = InternalConfiguration(typeCatalog);
            _viewLocationProvider = (IViewLocationProvider)Activator.CreateInstance(configuration.ViewLocationProvider);
            _container.Register(RootPathProvider);
            ConfigureApplicationContainer(_container);
            ApplicationStartup(_container, new Pipelines());
            _moduleTypes = typeCatalog.GetTypesAssignableTo(typeof(INancyModule));
        }

        IEnumerable<NancyModule> INancyBootstrapper.CreateModules() => _moduleTypes.Select(x => (NancyModule)_container.Resolve(x));

        string INancyBootstrapper.GetViewTemplate(string viewName) =>
            _viewLocationProvider.GetView(viewName, _container.Resolve<IRootPathProvider>())
                ?? throw new InvalidOperationException($"Unable to locate view '{viewName}'.");

        private sealed class AppDomainAssemblyCatalog : IAssemblyCatalog
        {
            public IReadOnlyCollection<Assembly> GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        }

        private sealed class AppDomainRootPathProvider : IRootPathProvider
        {
            public string GetRootPath() => AppDomain.CurrentDomain.BaseDirectory;
        }

        private sealed class TypeCatalog : ITypeCatalog
        {
            private readonly IAssemblyCatalog _assemblies;

            public TypeCatalog(IAssemblyCatalog assemblies)
            {
                _assemblies = assemblies;
            }

            public IReadOnlyCollection<Type> GetTypesAssignableTo(Type type) =>
                _assemblies.GetAssemblies()
                    .Where(x => !x.IsDynamic)
                    .SelectMany(x => { try { return x.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .Where(x => x.IsClass && !x.IsAbstract && type.IsAssignableFrom(x))
                    .ToList();
        }

        /// <summary>
        /// Nancy's Pipelines carries BeforeRequest, AfterRequest and OnError hooks. This stub has
        /// none, so nothing ApplicationStartup does with it can run per request.
        /// </summary>
        private sealed class Pipelines : IPipelines
        {
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface INancyBootstrapper
    {
        void Initialise();
        IEnumerable<NancyModule> CreateModules();
        string GetViewTemplate(string viewName);
    }

    public interface IPipelines
    {
    }

    public class NancyInternalConfiguration
    {
        /// <summary>Where views are read from: disk under the root path unless overridden.</summary>
        public Type ViewLocationProvider { get; set; } = typeof(FileSystemViewLocationProvider);

        public static Func<ITypeCatalog, NancyInternalConfiguration> WithOverrides(Action<NancyInternalConfiguration> builder) =>
            _ =>
            {
                var configuration = new NancyInternalConfiguration();
                builder(configuration);
                return configuration;
            };
    }
}

namespace Nancy.Diagnostics
{
    public static class DiagnosticsHook
    {
        /// <summary>This stand-in has no diagnostics dashboard, so there is nothing to take out.</summary>
        public static void Disable(IPipelines pipelines)
        {
        }
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>Registered instances by type; other classes are built through their widest constructor.</summary>
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, object> _instances = new();

        public void Register<TRegister>(TRegister instance) => _instances[typeof(TRegister)] = instance;

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (_instances.TryGetValue(type, out var instance))
                return instance;
            // TinyIoC tries constructors from the widest down and uses the first whose parameters
            // it can resolve. This stub always takes the widest. An unregistered interface has no
            // constructor, so First throws InvalidOperationException here instead of TinyIoC's
            // resolution exception.
            var constructor = type.GetConstructors().OrderByDescending(x => x.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(x => Resolve(x.ParameterType)).ToArray());
        }
    }
}

namespace Nancy.ViewEngines
{
    /// <summary>
    /// Nancy's IViewLocationProvider returns every located view for the supported extensions. This
    /// stub instead returns one view's text by name.
    /// </summary>
    public interface IViewLocationProvider
    {
        /// <summary>The view's template text, or null when there is none.</summary>
        string GetView(string viewName, IRootPathProvider rootPathProvider);
    }

    public class FileSystemViewLocationProvider : IViewLocationProvider
    {
        public string GetView(string viewName, IRootPathProvider rootPathProvider)
        {
            var path = Path.Combine(rootPathProvider.GetRootPath(), viewName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    /// <summary>Views embedded in an assembly as "&lt;root namespace&gt;.&lt;view path with dots&gt;".</summary>
    public class ResourceViewLocationProvider : IViewLocationProvider
    {
        public static IDictionary<Assembly, string> RootNamespaces { get; } = new Dictionary<Assembly, string>();

        public string GetView(string viewName, IRootPathProvider rootPathProvider)
        {
            foreach (var root in RootNamespaces)
            {
                var resourceName = root.Value + "." + viewName.Replace('/', '.').Replace('\\', '.');
                var name = root.Key.GetManifestResourceNames().FirstOrDefault(x => x.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
                if (name == null) continue;
                using var reader = new StreamReader(root.Key.GetManifestResourceStream(name));
                return reader.ReadToEnd();
            }

            return null;
        }
    }
}
