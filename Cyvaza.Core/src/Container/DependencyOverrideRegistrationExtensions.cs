/*
 * Marks a component's model with an override setting chosen through a fluent step. Override()
 * wraps a registration, and Parent(), Siblings() or All() stores the matching OverrideType under
 * OverrideKey in the component's extended properties. IsParentOverridden and AreSiblingsOverridden
 * read that value back, and a component registered without these calls reports false for both.
 */
using System;
using Castle.Core;
using Castle.MicroKernel.ModelBuilder.Descriptors;
using Castle.MicroKernel.Registration;

namespace Cyvaza.Core.Container
{
	public static class DependencyOverrideRegistrationExtensions
	{
		/// <summary>
		/// Bit flags: Parent is 1, Siblings is 2 and All is 3, while None adds no bits.
		/// </summary>
		[Flags]
		internal enum OverrideType
		{
			None = 0,
			Parent = 1 << 0,
			Siblings = 1 << 1,
			All = None | Parent | Siblings
		}

		public static OverrideRegistration<TService> Override<TService>(this ComponentRegistration<TService> registration) where TService : class
		{
			if (registration == null)
			{
				throw new ArgumentNullException("registration");
			}

			return new OverrideRegistration<TService>(registration);
		}

		public static bool IsParentOverridden(this ComponentModel componentModel)
		{
			return isOverridden(componentModel, OverrideType.Parent);
		}

		public static bool AreSiblingsOverridden(this ComponentModel componentModel)
		{
			return isOverridden(componentModel, OverrideType.Siblings);
		}

		/// <summary>
		/// For example, a stored Siblings (2) queried with Parent (1) gives false, since bit 1 is
		/// not set.
		/// </summary>
		private static bool isOverridden(ComponentModel componentModel, OverrideType overrideType)
		{
			if (!componentModel.ExtendedProperties.Contains(RegistrationKeys.OverrideKey))
			{
				return false;
			}
			var storedType = (OverrideType)componentModel.ExtendedProperties[RegistrationKeys.OverrideKey];

			// HasFlag needs every bit of overrideType, so a stored All answers true for both queries.
			return storedType.HasFlag(overrideType);
		}

		public class OverrideRegistration<TService> where TService : class
		{
			private readonly ComponentRegistration<TService> _registration;

			internal OverrideRegistration(ComponentRegistration<TService> registration)
			{
				_registration = registration;
			}

			public ComponentRegistration<TService> Parent()
			{
				return register(OverrideType.Parent);
			}

			public ComponentRegistration<TService> Siblings()
			{
				return register(OverrideType.Siblings);
			}

			public ComponentRegistration<TService> All()
			{
				return register(OverrideType.All);
			}

			/// <summary>
			/// Returns the wrapped registration, so further registration calls can be chained after
			/// the override choice.
			/// </summary>
			private ComponentRegistration<TService> register(OverrideType type)
			{
				_registration.AddDescriptor(new ExtendedPropertiesDescriptor(
					new Property(RegistrationKeys.OverrideKey, type)));
				return _registration;
			}
		}
	}
}
