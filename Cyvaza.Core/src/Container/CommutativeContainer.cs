using System;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Castle.Windsor.Proxy;


namespace Cyvaza.Core.Container
{
   /// <summary>
   /// Overrides of <c>WindsorContainer</c> class for more resolution tricks.
   /// </summary>
   [Serializable]
   public class CommutativeContainer : WindsorContainer
   {
      /// <summary>
      /// Initializes a new instance of the <see cref="CommutativeContainer"/> class.
      /// </summary>
      public CommutativeContainer() : base(new CommutativeParentChildResolutionKernel(
                                              new DefaultProxyFactory()), new DefaultComponentInstaller())
      {
      }
   }
}
