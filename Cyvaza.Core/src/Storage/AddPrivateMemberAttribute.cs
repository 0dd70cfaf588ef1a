/*
 * Marks a non-public instance property that ProtoBufModelBuilder should still add as a serialized
 * field.
 */
using System;

namespace Cyvaza.Core.Storage
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AddPrivateMemberAttribute:Attribute
    {
    }
}
