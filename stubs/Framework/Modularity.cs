// Stand-in for the application framework's module system: modules, [DependsOn], the service
// configuration context and a small bootstrap that starts a module the way the studio host does.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.DependencyInjection
{
    /// <summary>Classes of a module's assembly that implement this are registered as transient services.</summary>
    public interface ITransientDependency
    {
    }
}

namespace Volo.Abp.Modularity
{
    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute(params Type[] dependedModuleTypes) : Attribute
    {
        public Type[] DependedModuleTypes { get; } = dependedModuleTypes;
    }

    public abstract class AbpModule
    {
        protected internal ServiceConfigurationContext ServiceConfigurationContext { get; internal set; } = null!;

        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
        {
            ServiceConfigurationContext.Services.Configure(configureOptions);
        }
    }

    /// <summary>
    /// Starts a module: walks its [DependsOn] modules (dependencies first), calls each module's
    /// ConfigureServices, registers the ITransientDependency classes of each module's assembly and
    /// builds the service provider. <paramref name="replaceServices"/> runs last, so a caller can
    /// put its own implementations in place of the host's.
    /// </summary>
    public static class ModuleBootstrapper
    {
        public static ServiceProvider Start<TStartupModule>(Action<IServiceCollection>? replaceServices = null)
            where TStartupModule : AbpModule
        {
            var services = new ServiceCollection();
            var modules = new List<Type>();
            AddWithDependencies(typeof(TStartupModule), modules);

            var context = new ServiceConfigurationContext(services);
            foreach (var moduleType in modules)
            {
                var module = (AbpModule)Activator.CreateInstance(moduleType)!;
                module.ServiceConfigurationContext = context;
                module.ConfigureServices(context);
            }

            foreach (var assembly in modules.Select(m => m.Assembly).Distinct())
            {
                RegisterTransientDependencies(services, assembly);
            }

            replaceServices?.Invoke(services);
            return services.BuildServiceProvider();
        }

        private static void AddWithDependencies(Type moduleType, List<Type> modules)
        {
            if (modules.Contains(moduleType))
            {
                return;
            }

            foreach (var dependsOn in moduleType.GetCustomAttributes<DependsOnAttribute>())
            {
                foreach (var dependency in dependsOn.DependedModuleTypes)
                {
                    AddWithDependencies(dependency, modules);
                }
            }

            modules.Add(moduleType);
        }

        private static void RegisterTransientDependencies(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } &&
                                                                typeof(ITransientDependency).IsAssignableFrom(t)))
            {
                services.AddTransient(type);
                var serviceTypes = type.GetInterfaces().Where(i => i != typeof(ITransientDependency))
                    .Concat(BaseTypes(type).Where(b => b.IsAbstract));
                foreach (var serviceType in serviceTypes)
                {
                    services.AddTransient(serviceType, type);
                }
            }
        }

        private static IEnumerable<Type> BaseTypes(Type type)
        {
            for (var baseType = type.BaseType; baseType != null && baseType != typeof(object); baseType = baseType.BaseType)
            {
                yield return baseType;
            }
        }
    }
}
