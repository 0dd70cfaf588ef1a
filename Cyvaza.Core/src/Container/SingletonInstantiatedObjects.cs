/*
 * Adds a Windsor debugger view listing the singleton instances that already exist. Init builds the
 * diagnostic from the kernel and registers it with the host. Attach later calls Inspect and wraps
 * the result as one item labelled with its count. Inspect uses reflection to read each
 * DefaultHandler's non-public LifestyleManager and, for singleton managers, the cachedBurden
 * field, keeping only handlers whose burden and instance are both set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.MicroKernel;
using Castle.MicroKernel.Handlers;
using Castle.MicroKernel.Lifestyle;
using Castle.Windsor.Diagnostics;
using Castle.Windsor.Diagnostics.DebuggerViews;
using Castle.Windsor.Diagnostics.Extensions;

namespace Cyvaza.Core.Container
{
	public class SingletonInstantiatedObjects : AbstractContainerDebuggerExtension
	{
		private SingletonInstantiatedObjectsDiagnostic _diagnostic;

		public static string Name
		{
			get { return "Singleton instantiated objects"; }
		}

		/// <summary>
		/// Depends on Init having run first, since _diagnostic is assigned there.
		/// </summary>
		public override IEnumerable<DebuggerViewItem> Attach()
		{
			var instances = _diagnostic.Inspect();

			if (instances == null)
			{
				return new DebuggerViewItem[0];
			}

			var item = new DebuggerViewItem(
				Name,
				"Count = " + instances.Count,
				instances.ToArray()
				);

			return new[] { item };
		}

		public override void Init(IKernel kernel, IDiagnosticsHost diagnosticsHost)
		{
			_diagnostic=new SingletonInstantiatedObjectsDiagnostic(kernel);
			diagnosticsHost.AddDiagnostic(_diagnostic);
		}
	}

	public class SingletonInstantiatedObjectsDiagnostic : IDiagnostic<ICollection<object>>
	{
		static readonly Func<DefaultHandler, ILifestyleManager> _getManager;
		static readonly Func<SingletonLifestyleManager, Burden> _getBurden;

		readonly IKernel _kernel;

		/// <summary>
		/// Runs once per type. The property getter becomes a typed delegate, while the field is
		/// read through FieldInfo.GetValue on each call.
		/// </summary>
		static SingletonInstantiatedObjectsDiagnostic()
		{
			var type = typeof(DefaultHandler);
			var lifestyleProperty = type.GetProperty(
				"LifestyleManager", 
				System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			var method = lifestyleProperty.GetGetMethod(true);
			_getManager = (Func<DefaultHandler, ILifestyleManager>)Delegate.CreateDelegate(typeof(Func<DefaultHandler, ILifestyleManager>), method);

			type = typeof(SingletonLifestyleManager);
			var burdenField = type.GetField(
				"cachedBurden",
				System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			_getBurden=m=>(Burden)burdenField.GetValue(m);
		}

		public SingletonInstantiatedObjectsDiagnostic(IKernel kernel)
		{
			_kernel = kernel;
		}

		public ICollection<object> Inspect()
		{
			// Querying handlers assignable to object walks every registered handler. Each where
			// clause drops a handler that is not a DefaultHandler, has no singleton manager, or
			// has no burden or instance yet.
			var instances = from h in _kernel.GetAssignableHandlers(typeof(object))
							select new { Handler = h, Casted = h as DefaultHandler } into handler
							where handler.Casted != null
							select new { handler.Handler, LifestyleManager = _getManager(handler.Casted) as SingletonLifestyleManager } into manager
							where manager.LifestyleManager != null
							select new { manager.Handler, manager.LifestyleManager, Burden = _getBurden(manager.LifestyleManager) } into burden
							where burden.Burden != null
							select new { burden.Handler, burden.LifestyleManager, burden.Burden, burden.Burden.Instance } into instance
							where instance.Instance != null
							select instance.Instance;

			return instances.ToList();
		}
	}
}
