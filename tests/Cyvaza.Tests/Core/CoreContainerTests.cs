using System.Linq;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.Windsor.Diagnostics;
using Cyvaza.Core.Container;
using Xunit;

namespace Cyvaza.Tests.Core
{
    public interface IGreeter { string Name { get; } }
    public class ParentGreeter : IGreeter { public string Name { get { return "parent"; } } }
    public class ChildGreeter : IGreeter { public string Name { get { return "child"; } } }
    public class OtherGreeter : IGreeter { public string Name { get { return "other"; } } }
    public interface IClock { }
    public class Clock : IClock { }
    public class Reporter { public Reporter(IClock clock) { Clock = clock; } public IClock Clock { get; private set; } }
    public class TwoWays { public TwoWays() { Used = "plain"; } public TwoWays(IClock clock) { Used = "clock"; } public string Used { get; private set; } }

    public class CoreContainerTests
    {
        [Fact]
        public void CommutativeContainer_ChildOverridesParentAndLendsItsDependencies()
        {
            using (var parent = new CommutativeContainer())
            {
                var child = new CommutativeContainer();
                parent.AddChildContainer(child);
                parent.Register(Component.For<IGreeter>().ImplementedBy<ParentGreeter>(),
                                Component.For<IGreeter>().ImplementedBy<ChildGreeter>().Named("hidden"),
                                Component.For<Reporter>().LifestyleTransient());
                child.Register(Component.For<IGreeter>().ImplementedBy<ChildGreeter>().Override().Parent(),
                               Component.For<IClock>().ImplementedBy<Clock>());

                Assert.Equal("child", child.Resolve<IGreeter>().Name);
                Assert.Equal(new[] { "child", "parent" }, child.ResolveAll<IGreeter>().Select(g => g.Name));
                Assert.Equal("parent", parent.Resolve<IGreeter>().Name);
                Assert.NotNull(child.Resolve<Reporter>().Clock);
                Assert.Throws<Castle.MicroKernel.Handlers.HandlerException>(() => parent.Resolve<Reporter>());
            }
        }

        [Fact]
        public void CommutativeContainer_SiblingOverrideConstructorFilterAndSingletonDiagnostic()
        {
            using (var container = new CommutativeContainer())
            {
                container.Register(Component.For<IGreeter>().ImplementedBy<ParentGreeter>(),
                                   Component.For<IGreeter>().ImplementedBy<OtherGreeter>().Override().Siblings(),
                                   Component.For<IClock>().ImplementedBy<Clock>(),
                                   Component.For<TwoWays>().ConstructorsIgnore((m, c) => c.Constructor.GetParameters().Length > 0));

                Assert.Equal(new[] { "other" }, container.ResolveAll<IGreeter>().Select(g => g.Name));
                Assert.Equal("plain", container.Resolve<TwoWays>().Used);

                var host = (IDiagnosticsHost)container.Kernel.GetSubSystem(SubSystemConstants.DiagnosticsKey);
                var singletons = host.GetDiagnostic<SingletonInstantiatedObjectsDiagnostic>().Inspect();
                Assert.Equal(new[] { "OtherGreeter", "TwoWays" }, singletons.Select(o => o.GetType().Name).OrderBy(n => n));
            }
        }
    }
}
