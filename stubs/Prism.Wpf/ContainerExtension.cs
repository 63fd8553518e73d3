// Stand-in for the DryIoc container of the Prism.DryIoc package (not served here), built on
// Microsoft.Extensions.DependencyInjection. Like Prism's DryIoc set-up, it also makes concrete types that
// were never registered, through their largest constructor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace Prism.DryIoc
{
    internal class ContainerExtension : IContainerRegistry, IContainerProvider
    {
        private readonly ServiceCollection services = new();
        private IServiceProvider provider;

        /// <summary>Region views by navigation name, with their view models.</summary>
        public Dictionary<string, (Type View, Type ViewModel)> NavigationViews { get; } = new();

        /// <summary>Dialog views by dialog name, with their view models.</summary>
        public Dictionary<string, (Type View, Type ViewModel)> DialogViews { get; } = new();

        public void RegisterSingleton<T>() => services.AddSingleton(typeof(T));

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom => services.AddSingleton(typeof(TFrom), typeof(TTo));

        public void RegisterInstance<T>(T instance) => services.AddSingleton(typeof(T), instance);

        public void RegisterForNavigation<TView, TViewModel>(string name) => NavigationViews[name] = (typeof(TView), typeof(TViewModel));

        public void RegisterDialog<TView, TViewModel>(string name) => DialogViews[name] = (typeof(TView), typeof(TViewModel));

        public object Resolve(Type type)
        {
            provider ??= services.BuildServiceProvider();
            object registered = provider.GetService(type);
            if (registered != null)
            {
                return registered;
            }

            ConstructorInfo constructor = type.GetConstructors().OrderByDescending(candidate => candidate.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType)).ToArray());
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));
    }
}
