/*
 * Describes a deployed product: its name, build and release versions, data publish date, and the
 * server and catalog it is connected to.
 */
using System;

using Cyvaza.Licensing;

namespace Cyvaza.Odin.Controls.About
{
    public interface IProductDeploymentInformation
    {
        /// <summary>
        /// Reports whether CustomerNumber, the only member with a setter, should be treated as not
        /// editable.
        /// </summary>
        bool IsCustomerNumberReadOnly { get; }
        string CustomerNumber { get; set; }
        string ProductName { get; }
        LicensedProducts Product { get; }
        DateTimeOffset ProductBuildDate { get; }
        Version ProductVersion { get; }
        Version SchemaVersion { get; }
        Version ContentVersion { get; }
        DateTimeOffset DataPublishDate { get; }
        string ConnectedServerName { get; }
        string ConnectedCatalogName { get; }
    }
}
