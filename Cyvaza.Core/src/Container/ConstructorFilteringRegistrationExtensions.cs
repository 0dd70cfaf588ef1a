/*
 * Lets a registration remove constructors from a component's candidate list. ConstructorsIgnore
 * attaches a descriptor. Its build step stores one ConstructorFilterModel in the component's
 * extended properties and adds a filter to it. Its configure step runs FilterModel to prune the
 * constructors. Several ConstructorsIgnore calls on one registration share that single model, each
 * adding its own filter, and FilterModel uses only the filters added before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.Core;
using Castle.Core.Internal;
using Castle.MicroKernel;
using Castle.MicroKernel.ModelBuilder;
using Castle.MicroKernel.Registration;
using Cyvaza.Core.Collections;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Core.Container
{
	public static class ConstructorFilteringRegistrationExtensions
	{
		/// <summary>
		/// The predicate returns true for each constructor to drop. It is wrapped by IgnoreSelected
		/// when the descriptor builds the component model, not here.
		/// </summary>
		public static ComponentRegistration<TService> ConstructorsIgnore<TService>(this ComponentRegistration<TService> registration,
			Func<ComponentModel, ConstructorCandidate, bool> filter)
			where TService : class
		{
			if (registration == null)
			{
				throw new ArgumentNullException("registration");
			}
			
			var descriptor = new ConstructorFilterDescriptor(filter);

			return registration.AddDescriptor(descriptor);
		}

		public static ConstructorFilterModel GetConstructorFilterModel(this ComponentModel componentModel)
		{
			// The stored value is cast directly, so check HasConstructorFilterModel first.
			// InitConstructorFilterModel replaces any existing model along with its filters.
			return (ConstructorFilterModel)componentModel.ExtendedProperties[RegistrationKeys.ConstructorFilters];
		}

		public static bool HasConstructorFilterModel(this ComponentModel componentModel)
		{
			return componentModel.ExtendedProperties.Contains(RegistrationKeys.ConstructorFilters);
		}

		public static void InitConstructorFilterModel(this ComponentModel componentModel)
		{
			var model = new ConstructorFilterModel(componentModel);

			componentModel.ExtendedProperties[RegistrationKeys.ConstructorFilters] = model;
		}

		public class ConstructorFilterModel
		{
			private readonly IList<ConstructorFilter> _filters;
			private readonly ComponentModel _model;

			public ConstructorFilterModel(ComponentModel model)
			{
				if (model == null)
				{
					throw new ArgumentNullException("model");
				}

				_model = model;
				_filters = new List<ConstructorFilter>();
			}

			/// <summary>
			/// Stays null until FilterModel runs. It then holds the constructors present before any
			/// were removed.
			/// </summary>
			public IReadOnlySet<ConstructorCandidate> OriginalConstructors
			{
				get;
				private set;
			}

			public IReadOnlyCollection<ConstructorFilter> Filters
			{
				get { return (IReadOnlyCollection<ConstructorFilter>)_filters; }
			}

			public void AddFilter(ConstructorFilter filter)
			{
				_filters.Add(filter);
			}

			/// <summary>
			/// Each filter is given the full original set, not the previous filter's output, and
			/// the results are intersected, so a constructor survives only if every filter keeps
			/// it. For example, with candidates A, B and C, a filter keeping A and B and another
			/// keeping B and C leave only B, so A and C are removed. With no filters, the aggregate
			/// returns the whole set and nothing is removed.
			/// </summary>
			public void FilterModel()
			{
				OriginalConstructors=
					_model.Constructors
						.ToSet(new ConstructorCandidateEqualityComparer())
						.AsReadOnlySet();

				var initSet = new HashSet<ConstructorCandidate>(OriginalConstructors);
				var keptConstructors = Filters
					.Aggregate(initSet, (set, f) =>
					{
						set.IntersectWith(f(_model, OriginalConstructors));
						return set;
					}
					).ToList();

				// The cast exposes Remove, so the pruned constructors leave the component model
				// itself rather than a copy.
				var constructors = (Castle.Core.Internal.IMutableCollection<ConstructorCandidate>)_model.Constructors;
				foreach (var c in OriginalConstructors.Where(c => !keptConstructors.Contains(c)))
				{
					constructors.Remove(c);
				}
			}

			/// <summary>
			/// Compares candidates by their ConstructorInfo, so set operations match the same
			/// constructor even when the candidate objects differ.
			/// </summary>
			public class ConstructorCandidateEqualityComparer : IEqualityComparer<ConstructorCandidate>
			{
				public bool Equals(ConstructorCandidate x, ConstructorCandidate y)
				{
					return Object.Equals(x.Constructor, y.Constructor);
				}

				public int GetHashCode(ConstructorCandidate obj)
				{
					return obj.Constructor.GetHashCode();
				}
			}
		}

		#region Private clases

		private class ConstructorFilterDescriptor : IComponentModelDescriptor
		{
			private readonly Func<ComponentModel, ConstructorCandidate, bool> _filter;

			public ConstructorFilterDescriptor(Func<ComponentModel, ConstructorCandidate, bool> filter)
			{
				if (filter == null)
				{
					throw new ArgumentNullException("filter");
				}

				_filter = filter;
			}

			public void BuildComponentModel(IKernel kernel, ComponentModel model)
			{
				if (model.HasConstructorFilterModel() == false)
				{
					model.InitConstructorFilterModel();
				}

				ConstructorFilterModel filterModel = model.GetConstructorFilterModel();

				filterModel.AddFilter(StandardConstructorFilters.IgnoreSelected(_filter));
			}

			public void ConfigureComponentModel(IKernel kernel, ComponentModel model)
			{
				if (!model.HasConstructorFilterModel())
				{
					return;
				}

				ConstructorFilterModel filterModel = model.GetConstructorFilterModel();

				filterModel.FilterModel();
			}
		}

		#endregion
	}

	public static class StandardConstructorFilters
	{
		public static ConstructorFilter IgnoreSelected(Func<ComponentModel, ConstructorCandidate, bool> predicate)
		{
			// Keeps the candidates for which the predicate is false. For example, a predicate true
			// for parameterless constructors leaves only those with parameters.
			return ( (model, constructors) => constructors.Where(c => !predicate(model, c)).ToList().AsReadOnly() );
		}
	}
}
