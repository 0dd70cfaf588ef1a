/*
 * Declares a lookup that returns the date through which priority support is valid for a given
 * customer number.
 */
using System;
using System.ServiceModel;

namespace Cyvaza.Licensing
{
    public interface ICustomerInfoService
    {
        DateTime PrioritySupportValidThrough(string customerNumber);
    }
}
