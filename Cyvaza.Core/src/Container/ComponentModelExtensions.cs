/*
 * Collects a component model's service types and its implementation type into one read-only set,
 * so an implementation also listed as a service appears once.
 */
using System;
using Castle.Core;
using Cyvaza.Core.Collections;
using Cyvaza.Core.Extensions;


namespace Cyvaza.Core.Container
{
   public static class ComponentModelExtensions
   {
      public static IReadOnlySet<Type> AllModelTypes(this ComponentModel model)
      {
         if (model == null)
         {
            throw new ArgumentNullException("model");
         }
         var types = model.Services.ToSet();
         types.Add(model.Implementation);
         return types.AsReadOnlySet();
      }
   }
}
