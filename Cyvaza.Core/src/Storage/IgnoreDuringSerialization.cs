/*
 * Marks a public property that ProtoBufModelBuilder leaves out when it adds a type's fields.
 */
using System;

namespace Cyvaza.Core.Storage
{
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreDuringSerialization : Attribute
    {

    }
}
