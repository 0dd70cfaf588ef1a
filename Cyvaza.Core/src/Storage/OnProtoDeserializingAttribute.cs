/*
 * Marks the method that ProtoBufModelBuilder registers as the before-deserialization callback;
 * only the first one found per type counts.
 */
using System;

namespace Cyvaza.Core.Storage
{
    [AttributeUsage(AttributeTargets.Method)]
    public class OnProtoDeserializingAttribute : Attribute
    {
    }
}
