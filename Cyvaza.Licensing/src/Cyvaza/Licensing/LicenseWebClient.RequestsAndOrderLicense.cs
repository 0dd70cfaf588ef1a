/*
 * Defines the request and response shapes that the licensing client sends and reads, and three
 * async methods that submit license orders. Each order method checks its argument and builds a
 * request with a Build helper. It then posts that request with PostAsync, tagged with the method's
 * own name, and parses the JSON body as a LicenseOrderedResponse through ReadJsonContentAsync. The
 * cancellation token is checked between these steps, so a cancellation that arrives during one
 * step stops the call before the next step begins. The two LicenseOrder methods are split by
 * whether the order already carries a LicenseId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Licensing
{
  /// <summary>
  /// Provides machinery for accessing the web-based licensing service.
  /// </summary>
  public partial class LicenseWebClient
  {
    /// <summary>
    /// Reply to a license check: IsValid carries the verdict, alongside whatever ResponseBase
    /// supplies.
    /// </summary>
    internal class LicenseValidationResult : ResponseBase
    {
      public bool IsValid { get; set; }
    }

    /// <summary>
    /// Holds a list of license ids; the list is not initialised here, so it stays null until it is
    /// assigned.
    /// </summary>
    internal class LicenseIdList
    {
      public List<long> LicenseIds { get; set; }
    }

    /// <summary>
    /// Reply with no fields of its own beyond those inherited from ResponseBase.
    /// </summary>
    internal class ActionResponse : ResponseBase
    {
    }

    /// <summary>
    /// License order form data to be submitted.
    /// </summary>
    internal class LicenseOptions
    {
      /// <summary>
      /// Backing field for Features2; it may hold null, which the getter hides from callers.
      /// </summary>
      IEnumerable<ProductFeature> features;

      /// <summary>
      /// The customer number.
      /// </summary>
      public string CustomerNumber { get; set; }

      /// <summary>
      /// SelectedProduct
      /// </summary>
      public string SelectedProduct { get; set; }

      /// <summary>
      /// Version of this product.
      /// </summary>
      public ProductVersion SelectedVersion { get; set; }

      /// <summary>
      /// The name of the license model the user selected.
      /// </summary>
      public string SelectedLicenseType { get; set; }

      /// <summary>
      /// The license expiration date, if applicable.
      /// </summary>
      public DateTime? Expiration { get; set; }

      /// <summary>
      /// The number of users.
      /// </summary>
      public int? UserCount { get; set; }

      /// <summary>
      /// This is a collection of <see cref="ProductFeature"/> objects;
      /// never null.
      /// </summary>
      public IEnumerable<ProductFeature> Features2
      {
        // An unset field or an assigned null both come back as an empty sequence, so callers can
        // enumerate Features2 without a null check.
        get { return features ?? Enumerable.Empty<ProductFeature>(); }
        set { features = value; }
      }

      /// <summary>
      /// The ID of the existing license, or null if there is none.
      /// </summary>
      public long? ExistingLicenseId { get; set; }
    }

    /// <summary>
    /// Use this to request license ids for
    /// a license serial number.
    /// </summary>
    internal class LicenseRegistration
    {
      public string CustomerNumber { get; set; }

      public LicensedProducts ForProduct { get; set; }

      public ProductVersion Version { get; set; }

      public string Serial { get; set; }

      /// <summary>
      /// All three null checks run before any property is assigned, so a failed construction throws
      /// before anything is set.
      /// </summary>
      public LicenseRegistration( string customerNumber,
        LicensedProducts forProduct,
        ProductVersion version,
        string serial )
      {
        if (customerNumber == null)
          throw new ArgumentNullException( nameof(customerNumber) );

        if (version == null)
          throw new ArgumentNullException( nameof(version) );

        if (serial == null)
          throw new ArgumentNullException( nameof(serial) );

        CustomerNumber = customerNumber;
        ForProduct = forProduct;
        Version = version;
        Serial = serial;
      }
    }


    /// <summary>
    /// Charges an existing license by passing license.Id and the transaction to BuildChargeRequest.
    /// The HTTP status is not inspected, so a non-success reply is still parsed and returned.
    /// </summary>
    public async Task<LicenseOrderedResponse> OrderLicenseAsync
      ( ILicense license, Transaction transaction, CancellationToken cancellationToken = default(CancellationToken) )
    {
      if (license == null)
        throw new ArgumentNullException( nameof(license) );

      var request =  BuildChargeRequest( license.Id, transaction );
      cancellationToken.ThrowIfCancellationRequested();
      
      var responseMessage = await PostAsync( request, nameof(OrderLicenseAsync), cancellationToken );
      cancellationToken.ThrowIfCancellationRequested();

      LicenseOrderedResponse parsedResponse
        = await ReadJsonContentAsync<LicenseOrderedResponse>( responseMessage, cancellationToken );

      return parsedResponse;
    }


		public async Task<LicenseOrderedResponse> OrderLicenseAsync
      ( LicenseOrder licenseOrder, Transaction transaction, CancellationToken cancellationToken = default(CancellationToken) )
    {
      if (licenseOrder == null)
        throw new ArgumentNullException( nameof(licenseOrder) );

			// An order for an existing license must name that license; OrderNewLicenseAsync
			// enforces the opposite rule.
			if (licenseOrder.LicenseId == null)
				throw new ArgumentException( $"{nameof(licenseOrder)} parameter value does not include a LicenseId" );

      var request = BuildOrderRequest( licenseOrder, transaction );
      cancellationToken.ThrowIfCancellationRequested();

      var responseMessage = await PostAsync( request, nameof( OrderLicenseAsync ), cancellationToken );
      cancellationToken.ThrowIfCancellationRequested();

      LicenseOrderedResponse parsedResponse
        = await ReadJsonContentAsync<LicenseOrderedResponse>( responseMessage, cancellationToken );
      cancellationToken.ThrowIfCancellationRequested();

      // The body is parsed before this status check so that the server's own Status text can go
      // into the exception. When the reply has no Status, the HTTP reason phrase is used instead.
      if (!responseMessage.IsSuccessStatusCode)
				throw new LicenseWebException( parsedResponse.Status ?? responseMessage.ReasonPhrase, responseMessage.StatusCode );

			return parsedResponse;
		}


		public async Task<LicenseOrderedResponse> OrderNewLicenseAsync
      ( LicenseOrder licenseOrder, Transaction transaction, CancellationToken cancellationToken = default(CancellationToken) )
    {
      if (licenseOrder == null)
        throw new ArgumentNullException( nameof(licenseOrder) );

			// A new order must not carry an id yet; otherwise it would be an order for an existing
			// license, which the LicenseOrder overload of OrderLicenseAsync handles.
			if (licenseOrder.LicenseId != null)
				throw new ArgumentException( $"{nameof(licenseOrder)} parameter value already includes a LicenseId" );

			var request = BuildNewOrderRequest( licenseOrder, transaction );
			cancellationToken.ThrowIfCancellationRequested();
			
      var responseMessage = await PostAsync( request, nameof(OrderNewLicenseAsync), cancellationToken );
      cancellationToken.ThrowIfCancellationRequested();

      LicenseOrderedResponse parsedResponse
        = await ReadJsonContentAsync<LicenseOrderedResponse>( responseMessage, cancellationToken );
      cancellationToken.ThrowIfCancellationRequested();

      // A non-success status raises a LicenseWebException in the same way as in the
      // existing-license overload, using the reply's Status or else the reason phrase.
      if (!responseMessage.IsSuccessStatusCode)
				throw new LicenseWebException( parsedResponse.Status ?? responseMessage.ReasonPhrase, responseMessage.StatusCode );

			return parsedResponse;
		}
  }
}
