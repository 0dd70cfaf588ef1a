/*
 * Marks the method that ProtoBufModelBuilder registers as the after-deserialization callback; only
 * the first one found per type counts.
 */
using System;

namespace Cyvaza.Core.Storage
{
    [AttributeUsage(AttributeTargets.Method)]
    public class OnProtoDeserializedAttribute: Attribute
    {
    }
}
