using SimpleInjector;
using SimpleInjector.Lifestyles;

namespace IOC
{
    /// <summary>
    /// The library's container. Scopes are thread-scoped: a screen and its dependencies live for
    /// one BeginLifetimeScope block on one thread.
    /// </summary>
    public static class Kernel
    {
        public static Container Container { get; } = CreateContainer();

        private static Container CreateContainer()
        {
            var container = new Container();
            container.Options.DefaultScopedLifestyle = new ThreadScopedLifestyle();
            return container;
        }

        public static Scope BeginLifetimeScope(this Container container)
        {
            return ThreadScopedLifestyle.BeginScope(container);
        }
    }
}
