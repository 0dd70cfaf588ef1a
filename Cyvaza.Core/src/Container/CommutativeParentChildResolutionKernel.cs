/*
 * Extends the Windsor kernel in two ways. It tracks its child kernels itself, so that Dispose can
 * detach them from the base kernel, leave its own parent and then dispose each child. It also
 * changes handler lookup across the parent-child boundary: GetHandlers keeps only the last local
 * component marked as overriding its siblings, then appends the parent's handlers, minus those
 * whose implementation matches a local component marked as overriding the parent. Each parent
 * handler is wrapped so that, while it still waits on dependencies, the missing ones are first
 * resolved from the child side and passed in as additional arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Handlers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.MicroKernel.SubSystems.Naming;
using Castle.Windsor.Diagnostics;
using Castle.Windsor.Diagnostics.Extensions;
using Cyvaza.Core.Collections;
using Cyvaza.Core.Extensions;


namespace Cyvaza.Core.Container
{
   /// <summary>
   /// Overrides of <c>DefaultKernel</c> class for more resolution tricks.
   /// </summary>
   [Serializable]
   public class CommutativeParentChildResolutionKernel : DefaultKernel
   {
      /// <summary>
      /// Initializes a new instance of the <see cref="CommutativeParentChildResolutionKernel"/> class.
      /// </summary>
      public CommutativeParentChildResolutionKernel()
      {
         // A virtual call from the constructor, so an override runs before any derived constructor
         // body.
         AddDiagnosticExtensions();
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CommutativeParentChildResolutionKernel"/> class.
      /// </summary>
      /// <param name="proxyFactory">The proxy factory.</param>
      public CommutativeParentChildResolutionKernel(IProxyFactory proxyFactory) : base(proxyFactory)
      {
         AddDiagnosticExtensions();
      }

      public override void AddChildKernel(IKernel childKernel)
      {
         base.AddChildKernel(childKernel);
         // Recorded here so Dispose can detach and dispose the child later.
         _childKernels.Add(childKernel);
      }

      public override void RemoveChildKernel(IKernel childKernel)
      {
         base.RemoveChildKernel(childKernel);
         _childKernels.Remove(childKernel);
      }

      public override void Dispose()
      {
         if (!_disposed.Signal())
         {
            return;
         }

         // Detaches each tracked child from the base kernel's own list before teardown, while
         // _childKernels keeps them so disposeSubKernels can still reach them afterwards.
         removeSubKernelsFromBase();
         if (Parent != null)
         {
            Parent.RemoveChildKernel(this);
         }

         disposeSubKernels();
         base.Dispose();
      }


      public override IHandler[] GetHandlers(Type service)
      {
         // Starts from this kernel's own handlers for the service, in naming-subsystem order.
         var handlers = NamingSubSystem.GetHandlers(service).ToList();

         // Pairs each component model with its position, so a chosen model can be mapped back to
         // its handler.
         var components = handlers.Select((h, i) => new
            {
               component = h.ComponentModel,
               index = i
            })
            .ToList();

         // The last marked component wins: for local handlers A, B and C with B and C overriding
         // siblings, only C is kept.
         var lastChildOverride = components.LastOrDefault(c => c.component.AreSiblingsOverridden());

         if (lastChildOverride != null)
         {
            var overridingHandler = handlers[lastChildOverride.index];
            handlers.Clear();
            handlers.Add(overridingHandler);
         }

         if (Parent != null)
         {
            var parentHandlers = Parent.GetHandlers(service).Select(WrapParentHandler).ToList();

            int index = 0;
            // Built from components, the full local list taken before any sibling override cleared
            // handlers, so a dropped local component still hides parent handlers.
            var parentOverrides = components.Select(c => c.component).Where(c => c.IsParentOverridden()).ToList();
            // Collects the positions of parent handlers whose implementation type equals that of
            // any parent-overriding local component. With parent handlers X (implementation Foo)
            // and Y (implementation Bar) and a local override implemented by Foo, the set is {0}.
            var parentHandlerIndexesToOverride = parentHandlers.Select(h => new
               {
                  h,
                  i = index++
               })
               .Select(a => new
                  {
                     a,
                     impl = a.h.ComponentModel.Implementation
                  }).Where(
                     a => parentOverrides.Any(o => o.Implementation == a.impl)).Select(a => a.a.i).ToSet();

            // Keeps the remaining parent handlers in parent order and appends them after the local
            // ones, so in the example above only Y is added.
            var parentHandlersNotOverridden = parentHandlers.Select((h, i) => new
               {
                  h,
                  i
               })
               .Where(t => !parentHandlerIndexesToOverride.Contains(t.i)).Select(t => t.h);
            handlers.AddRange(parentHandlersNotOverridden);
         }
         return handlers.ToArray();
      }

      protected override IHandler WrapParentHandler(IHandler parentHandler)
      {
         // A null parent handler passes through unwrapped.
         if (parentHandler == null)
         {
            return null;
         }
         // The wrapper gets this kernel's resolver and, through Init, this kernel itself, both of
         // which its Resolve needs.
         var handler = new CommutativeParentHandlerWithChildResolver(parentHandler, Resolver);
         handler.Init(this);
         return handler;
      }

      /// <summary>
      /// Adds the diagnostic extensions.
      /// </summary>
      protected virtual void AddDiagnosticExtensions()
      {
         // The cast throws InvalidCastException if the diagnostics subsystem does not implement
         // IContainerDebuggerExtensionHost.
         var diagnosticsSubSystem = (IContainerDebuggerExtensionHost)(GetSubSystem(SubSystemConstants.DiagnosticsKey));
         diagnosticsSubSystem.Add(new SingletonInstantiatedObjects());
      }

      private ThreadSafeFlag _disposed;

      private readonly ISet<IKernel> _childKernels = new HybridSet<IKernel>(1);

      private void removeSubKernelsFromBase()
      {
         // Calls the base method, not the override, so _childKernels is not changed while it is
         // being enumerated.
         foreach (var childKernel in _childKernels)
         {
            base.RemoveChildKernel(childKernel);
         }
      }

      private void disposeSubKernels()
      {
         // Iterates a copy because a child's Dispose may call RemoveChildKernel on this kernel,
         // which removes it from _childKernels.
         var toDispose = _childKernels.ToList();
         foreach (var childKernel in toDispose)
         {
            childKernel.Dispose();
         }
      }

      /// <summary>
      /// Delegates to the wrapped parent handler everywhere except dependency resolution, where the
      /// child side gets the first chance.
      /// </summary>
      private sealed class CommutativeParentHandlerWithChildResolver : IHandler, ISubDependencyResolver, IDisposable
      {
         public CommutativeParentHandlerWithChildResolver(IHandler parentHandler, ISubDependencyResolver childResolver)
         {
            if (parentHandler == null)
            {
               throw new ArgumentNullException("parentHandler");
            }
            if (childResolver == null)
            {
               throw new ArgumentNullException("childResolver");
            }
            _parentHandler = parentHandler;
            _childResolver = childResolver;
         }

         #region Implementation of IHandler

         public ComponentModel ComponentModel
         {
            get { return _parentHandler.ComponentModel; }
         }

         /// <summary>
         /// Disposes nothing; the wrapped parent handler is not disposed here.
         /// </summary>
         public void Dispose()
         {
         }

         public HandlerState CurrentState
         {
            get { return _parentHandler.CurrentState; }
         }

         public bool IsBeingResolvedInContext(Castle.MicroKernel.Context.CreationContext context)
         {
            // Since && binds before ||, a null context goes straight to the parent handler's
            // check.
            return context != null && context.IsInResolutionContext(this)
                   || _parentHandler.IsBeingResolvedInContext(context);
         }

         public bool Release(Burden burden)
         {
            return _parentHandler.Release(burden);
         }

         public object Resolve(Castle.MicroKernel.Context.CreationContext context)
         {
            // Only a parent handler that is still waiting on dependencies and can report them gets
            // its missing dependencies filled from the child side.
            if (_parentHandler.CurrentState == HandlerState.WaitingDependency && _parentHandler is IExposeDependencyInfo)
            {
               var forModel = _parentHandler.ComponentModel;
               var getMissingDependencyInspector = new GetMissingDependencyInspector();
               ((IExposeDependencyInfo)_parentHandler).ObtainDependencyDetails(getMissingDependencyInspector);
               var missingDependencies = getMissingDependencyInspector.MissingDependencies;
               // A resolver bound to the child kernel stored by Init, with a callback that does
               // nothing, and with the child's resolver added as a sub-resolver.
               var dependencyResolver = new DefaultDependencyResolver();
               dependencyResolver.Initialize(_childKernel, (client, model, dependency) => { });
               dependencyResolver.AddSubResolver(_childResolver);
               var resolvedLookup = context.AdditionalArguments;
               // Skips dependencies already given as arguments or having a default value. The
               // query runs lazily inside the loop below, so if two missing dependencies share a
               // key, the first is added and the second fails the Contains check instead of being
               // added again.
               var resolvedMissingDependencies =
                  missingDependencies.Where(d => !resolvedLookup.Contains(d.DependencyKey) && !d.HasDefaultValue)
                                     .Select(
                                        d => new
                                           {
                                              dependency = d,
                                              instance =
                                                 dependencyResolver.Resolve(context,
                                                                            (ISubDependencyResolver)_parentHandler,
                                                                            forModel, d)
                                           }).Select(a => new
                                              {
                                                 Key = a.dependency.DependencyKey,
                                                 a.instance
                                              });
               foreach (var missingDependency in resolvedMissingDependencies)
               {
                  // The parent handler's Resolve then finds these instances among the context's
                  // additional arguments.
                  context.AdditionalArguments.Add(missingDependency.Key, missingDependency.instance);
               }
            }
            return _parentHandler.Resolve(context);
         }

         public override string ToString()
         {
            return "Model: {0}; Parent: {1}".ToFormat(ComponentModel, _parentHandler.GetHashCode());
         }

         public bool Supports(Type service)
         {
            return _parentHandler.Supports(service);
         }

         public bool SupportsAssignable(Type service)
         {
            return _parentHandler.SupportsAssignable(service);
         }


         public object TryResolve(Castle.MicroKernel.Context.CreationContext context)
         {
            return _parentHandler.TryResolve(context);
         }

         /// <summary>
         /// WrapParentHandler calls this right after construction; Resolve needs the stored kernel
         /// to build its dependency resolver.
         /// </summary>
         public void Init(IKernelInternal kernel)
         {
            if (kernel == null)
            {
               throw new ArgumentNullException("kernel");
            }

            _childKernel = kernel;
         }

         #endregion

         private IKernelInternal _childKernel;
         private readonly ISubDependencyResolver _childResolver;
         private readonly IHandler _parentHandler;

         #region Implementation of ISubDependencyResolver

         public bool CanResolve(Castle.MicroKernel.Context.CreationContext context,
                                ISubDependencyResolver contextHandlerResolver, ComponentModel model,
                                DependencyModel dependency)
         {
            var res = false;
            // The child resolver is asked first only when a context resolver is given, and always
            // with a null one; otherwise, or when the child says no, the parent handler answers.
            if (contextHandlerResolver != null)
            {
               res = _childResolver.CanResolve(context, null, model, dependency);
            }
            if (!res)
            {
               res = _parentHandler.CanResolve(context, contextHandlerResolver, model, dependency);
            }
            return res;
         }

         public object Resolve(Castle.MicroKernel.Context.CreationContext context,
                               ISubDependencyResolver contextHandlerResolver, ComponentModel model,
                               DependencyModel dependency)
         {
            // As in CanResolve, the child is asked only for what it can resolve, since it throws for
            // a required dependency it cannot satisfy; otherwise, or on a null, the parent answers.
            return (_childResolver.CanResolve(context, null, model, dependency) ? _childResolver.Resolve(context, null, model, dependency) : null)
                         ?? _parentHandler.Resolve(context, contextHandlerResolver, model, dependency);
         }

         /// <summary>
         /// The reflected dependency inspector.
         /// </summary>
         private class GetMissingDependencyInspector : IDependencyInspector
         {
            public IList<DependencyModel> MissingDependencies { get; private set; }

            #region Implementation of IDependencyInspector
            void IDependencyInspector.Inspect(IHandler handler, DependencyModel[] missingDependencies,
                                              IKernel kernel)
            {
               // Keeps the array the handler reports as missing, behind a read-only wrapper.
               MissingDependencies = new System.Collections.ObjectModel.ReadOnlyCollection<DependencyModel>(missingDependencies);
            }
            #endregion
         }
         #endregion
      }
   }
}
