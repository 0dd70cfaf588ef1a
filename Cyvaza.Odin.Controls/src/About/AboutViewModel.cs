/*
 * Builds the data shown on an About screen: version, build and catalog details from product
 * deployment information, plus license details such as serial, expiry, activation counts and
 * subscription state. The constructor shows the injected license's basic fields at once. A
 * background task then reads deployment data, swaps in the stored license, checks whether it is
 * activated and, if so, fetches the asynchronous activation and subscription details before
 * refreshing every binding. Setters raise change notifications only when a value really changes,
 * and derived read-only properties are notified from their source setters. The public methods open
 * the activations page, publish a renewal message, refresh activation counts, remove the stored
 * license or start a support email.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Caliburn.Micro;
using Cyvaza.Licensing;

namespace Cyvaza.Odin.Controls.About
{
	public class AboutViewModel : Screen
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly LicenseStorage _storage;
		/// <summary>
		/// Not readonly: the constructor's continuation replaces it with the stored license when
		/// one loads, and the navigation and refresh methods read whichever instance is current.
		/// </summary>
		private ILicense _license;

		private int? _activationCount;
		private string _activationCountDescription;
		private string _catalogName;
		private string _contentVersion;
		private string _customerNumber;
		private string _dataPublishDate;
		private DateTime? _licenseExpiration;
		private string _licenseExpirationDescription;
		private DateTime? _prioritySupportExpiration;
		private string _productBuildDate;
		private string _productName;
		private string _productVersion;
		private int? _remainingActivationCount;
		private string _schemaVersion;
		private string _serial;
		private string _serverName;
		private EngagementType? _engagement;
		private string _licenseText;
		private bool? _hasActivationDetails;
		private bool? _hasSerial;
		private LicensedProducts _product;
		/// <summary>
		/// Created lazily on first read, using the Product value at that moment.
		/// </summary>
		private BadgeCopyAndCreditsViewModel _badgeCopyAndCredits;
		private int _concurrentUserCount;
		private bool _isRefreshing;
		private bool _isActivated;
		private bool _isLicenseLoaded;
		private string _subscriptionStatusDescription;
		private string _autoRenewalDescription;

		public AboutViewModel(IEventAggregator eventAggregator, ILicense currentLicense, LicenseStorage storage,
			IProductDeploymentInformation productDeploymentInfo)
		{
			_eventAggregator = eventAggregator;
			_license = currentLicense;
			_storage = storage;

			// Fills serial, product and expiry fields synchronously, so the view has something to
			// show while the slower background work below runs.
			setBasicLicenseInfo( _license );

			Task.Factory.StartNew( () => setInfoFromProductDeployment( productDeploymentInfo ) ).ContinueWith( async t =>
				{
					// The stored license, if there is one, replaces the injected one. Later actions,
					// such as opening the activations page or refreshing, use this instance.
					_license = _storage.Load( ) ?? _license;
					IsLicenseLoaded = true;
					// Activation is judged against the deployment's customer number and product
					// version. Only an activated license goes on to the asynchronous fetches of
					// activation and subscription details.
					IsActivated = _license.IsValidWithUserData( productDeploymentInfo.CustomerNumber,
					                                                  productDeploymentInfo.ProductVersion );
					if ( IsActivated )
					{
						await setFullInfoFromLicense( _license );
					}

					// Screen.Refresh raises change notification for all properties, covering
					// values set from the background task.
					Refresh( );
				} );
		}

		public bool IsLicenseLoading { get { return !IsLicenseLoaded; } }

		public bool IsLicenseLoaded
		{
			get { return _isLicenseLoaded; }
			private set
			{
				// Each setter returns early on an equal value, so bindings are notified only on
				// real changes.
				if ( value.Equals( _isLicenseLoaded ) ) return;
				_isLicenseLoaded = value;
				NotifyOfPropertyChange( ( ) => IsLicenseLoaded );
				// IsLicenseLoading is computed from this flag, so both names must be raised
				// together.
				NotifyOfPropertyChange( ( ) => IsLicenseLoading );
			}
		}

		public BadgeCopyAndCreditsViewModel BadgeCopyAndCredits
		{
			// Later changes to Product do not rebuild this instance once it has been created.
			get { return _badgeCopyAndCredits ?? ( _badgeCopyAndCredits = new BadgeCopyAndCreditsViewModel( Product ) ); }
		}

		public string ProductBuildDate
		{
			get { return _productBuildDate; }
			private set
			{
				if ( value == _productBuildDate ) return;
				_productBuildDate = value;
				NotifyOfPropertyChange( ( ) => ProductBuildDate );
			}
		}

		public string Serial
		{
			get { return _serial; }
			private set
			{
				if ( value == _serial ) return;
				_serial = value;
				NotifyOfPropertyChange( ( ) => Serial );
			}
		}

		public string LicenseText
		{
			get { return _licenseText; }
			private set
			{
				if ( value == _licenseText ) return;
				_licenseText = value;
				NotifyOfPropertyChange( ( ) => LicenseText );
			}
		}

		public LicensedProducts Product
		{
			get { return _product; }
			private set
			{
				if ( value == _product ) return;
				_product = value;
				NotifyOfPropertyChange( ( ) => Product );
			}
		}

		public string ProductName
		{
			get { return _productName; }
			private set
			{
				if ( value == _productName ) return;
				_productName = value;
				NotifyOfPropertyChange( ( ) => ProductName );
			}
		}

		public string ProductVersion
		{
			get { return _productVersion; }
			private set
			{
				if ( value == _productVersion ) return;
				_productVersion = value;
				NotifyOfPropertyChange( ( ) => ProductVersion );
			}
		}

		public string SchemaVersion
		{
			get { return _schemaVersion; }
			private set
			{
				if ( value == _schemaVersion ) return;
				_schemaVersion = value;
				NotifyOfPropertyChange( ( ) => SchemaVersion );
			}
		}

		public string ContentVersion
		{
			get { return _contentVersion; }
			private set
			{
				if ( value == _contentVersion ) return;
				_contentVersion = value;
				NotifyOfPropertyChange( ( ) => ContentVersion );
			}
		}

		public string DataPublishDate
		{
			get { return _dataPublishDate; }
			private set
			{
				if ( value == _dataPublishDate ) return;
				_dataPublishDate = value;
				NotifyOfPropertyChange( ( ) => DataPublishDate );
			}
		}

		public string ServerName
		{
			get { return _serverName; }
			private set
			{
				if ( value == _serverName ) return;
				_serverName = value;
				NotifyOfPropertyChange( ( ) => ServerName );
			}
		}

		public string CatalogName
		{
			get { return _catalogName; }
			private set
			{
				if ( value == _catalogName ) return;
				_catalogName = value;
				NotifyOfPropertyChange( ( ) => CatalogName );
			}
		}

		public string CustomerNumber
		{
			get { return _customerNumber; }
			private set
			{
				if ( value == _customerNumber ) return;
				_customerNumber = value;
				NotifyOfPropertyChange( ( ) => CustomerNumber );
			}
		}

		public int? ActivationCount
		{
			get { return _activationCount; }
			private set
			{
				if ( value == _activationCount ) return;
				_activationCount = value;
				NotifyOfPropertyChange( ( ) => ActivationCount );
			}
		}

		public string ActivationCountDescription
		{
			get { return _activationCountDescription; }
			private set
			{
				if ( value == _activationCountDescription ) return;
				_activationCountDescription = value;
				NotifyOfPropertyChange( ( ) => ActivationCountDescription );
			}
		}

		public int? RemainingActivationCount
		{
			get { return _remainingActivationCount; }
			private set
			{
				if ( value == _remainingActivationCount ) return;
				_remainingActivationCount = value;
				NotifyOfPropertyChange( ( ) => RemainingActivationCount );
				// The description text is computed from this count and has no setter of its own,
				// so it is raised here.
				NotifyOfPropertyChange( ( ) => RemainingActivationCountDescription );
			}
		}

		public string RemainingActivationCountDescription
		{
			// For 3 this gives ", with 3 remaining."; for null it gives just ".", which ends the
			// sentence begun by ActivationCountDescription.
			get { return RemainingActivationCount.HasValue ? string.Format( ", with {0} remaining.", RemainingActivationCount ) : "."; }
		}

		public DateTime? LicenseExpiration
		{
			get { return _licenseExpiration; }
			private set
			{
				// Equals is used on the nullable DateTime, so null to null counts as no change.
				if ( value.Equals( _licenseExpiration ) ) return;
				_licenseExpiration = value;
				NotifyOfPropertyChange( ( ) => LicenseExpiration );
			}
		}

		public DateTime? PrioritySupportExpiration
		{
			get { return _prioritySupportExpiration; }
			private set
			{
				if ( value.Equals( _prioritySupportExpiration ) ) return;
				_prioritySupportExpiration = value;
				NotifyOfPropertyChange( ( ) => PrioritySupportExpiration );
				NotifyOfPropertyChange( ( ) => PrioritySupportExpirationDescription );
			}
		}

		public string PrioritySupportExpirationDescription
		{
			get
			{
				var expiration = PrioritySupportExpiration;

				if ( !expiration.HasValue )
					return "hasn't been purchased";

				// Compared against UTC time. A date already past reads "ended on", and a present
				// or future one reads "will end on".
				var expired = expiration < DateTime.UtcNow
										  ? "ended on"
										  : "will end on";

				// The {1:d} format renders the date in the current culture's short date pattern.
				return string.Format( "{0} {1:d}", expired, expiration );
			}
		}

		public string LicenseExpirationDescription
		{
			get { return _licenseExpirationDescription; }
			private set
			{
				if ( value == _licenseExpirationDescription ) return;
				_licenseExpirationDescription = value;
				NotifyOfPropertyChange( ( ) => LicenseExpirationDescription );
			}
		}

		public EngagementType? Engagement
		{
			get { return _engagement; }
			set
			{
				if ( value == _engagement ) return;
				_engagement = value;
				NotifyOfPropertyChange( ( ) => Engagement );
			}
		}

		public bool? HasActivationDetails
		{
			get { return _hasActivationDetails; }
			set
			{
				if ( value.Equals( _hasActivationDetails ) ) return;
				_hasActivationDetails = value;
				NotifyOfPropertyChange( ( ) => HasActivationDetails );
			}
		}

		public bool IsActivated
		{
			get { return _isActivated; }
			private set
			{
				if ( value.Equals( _isActivated ) ) return;
				_isActivated = value;
				NotifyOfPropertyChange( ( ) => IsActivated );
				NotifyOfPropertyChange( ( ) => IsDeactivated );
			}
		}

		public bool IsDeactivated { get { return !IsActivated; } }

		public bool IsRefreshing
		{
			get { return _isRefreshing; }
			set
			{
				if ( value.Equals( _isRefreshing ) ) return;
				_isRefreshing = value;
				NotifyOfPropertyChange( ( ) => IsRefreshing );
			}
		}

		public bool? HasSerial
		{
			get { return _hasSerial; }
			set
			{
				if ( value.Equals( _hasSerial ) ) return;
				_hasSerial = value;
				NotifyOfPropertyChange( ( ) => HasSerial );
			}
		}

		public int ConcurrentUserCount
		{
			get { return _concurrentUserCount; }
			set
			{
				if ( value == _concurrentUserCount ) return;
				_concurrentUserCount = value;
				NotifyOfPropertyChange( ( ) => ConcurrentUserCount );
			}
		}

		public string SubscriptionStatusDescription
		{
			get { return _subscriptionStatusDescription; }
			set
			{
				if ( value == _subscriptionStatusDescription ) return;
				_subscriptionStatusDescription = value;
				NotifyOfPropertyChange( ( ) => SubscriptionStatusDescription );
			}
		}

		public string AutoRenewalDescription
		{
			get { return _autoRenewalDescription; }
			set
			{
				if ( value == _autoRenewalDescription ) return;
				_autoRenewalDescription = value;
				NotifyOfPropertyChange( ( ) => AutoRenewalDescription );
			}
		}

		public void NavigateToActivations( )
		{
			// Nothing opens until a license is available.
			if ( _license == null )
				return;

			Task.Factory.StartNew( ( ) =>
				{
					// Falls back to a fixed accounts address when the license supplies no
					// activations URL.
					var uri = _license.LicenseWebActivationsUrl
						?? new Uri( "https://accounts.vendor.example" );
					
					// Process.Start hands the URL to the shell. The using block disposes the
					// returned process handle at once.
					using ( Process.Start( uri.OriginalString ) )
					{ }
				} );
		}

		public void NavigateToRenewal( )
		{
			// Renewal is handled elsewhere; this only publishes the forward message on the UI
			// thread.
			_eventAggregator.PublishOnUIThreadAsync( RenewalProgressMessage.Forward );
		}

		public Task RefreshActivations( )
		{
			// Re-entry guard: while a refresh is running, callers get null instead of a task and
			// must allow for that.
			if ( IsRefreshing )
				return null;
			
			IsRefreshing = true;

			return Task.Factory.StartNew( async ( ) =>
				{
					try
					{
						await setActivationDetails( _license );
					}
					finally
					{
						// Reset in finally, so a failed fetch does not leave the refresh indicator
						// stuck on.
						IsRefreshing = false;
					}
				} );
		}

		public void Deactivate( )
		{
			// State changes only when the storage reports that it removed the license. The
			// displayed details are left as they were.
			if ( _storage.Remove( ) )
			{
				IsActivated = false;
			}
		}

		private async Task setFullInfoFromLicense( ILicense license )
		{
			if ( license == null )
				return;

			setBasicLicenseInfo( license );
			// IsRefreshing covers the activation fetch. The trial branch clears it before
			// returning early.
			IsRefreshing = true;

			if ( license.LicenseType == LicenseTypes.Trial )
			{
				IsRefreshing = false;
				// Trials have no serial and no activation details, so nothing further is fetched.
				HasSerial = false;
				return;
			}

			HasSerial = true;
			await setActivationDetails( license );

			IsRefreshing = false;

			// Subscription licenses get renewal information, and every other non-trial license is
			// shown as permanent.
			if ( license.LicenseType == LicenseTypes.Subscription )
			{
				var autoRenew = await license.GetIsSubscriptionAutoRenewAsync( );
				// An unknown auto-renew value gives a null Engagement, true gives AutoRenew and
				// false gives ManualRenew.
				Engagement = autoRenew == null
								 ? (EngagementType?)null
								 : ( autoRenew.Value
										 ? EngagementType.AutoRenew
										 : EngagementType.ManualRenew );

				// A license that cannot be renewed gets no auto-renewal text. Otherwise the text
				// uses LicenseExpiration, which setBasicLicenseInfo set above.
				var notRenewable = license.InvalidStatus == InvalidStatus.SubscriptionNotRenewable;
				SubscriptionStatusDescription = notRenewable
													? "unable to be renewed automatically."
													: "active";
				AutoRenewalDescription = notRenewable
											 ? null
											 : string.Format( "and will auto-renew on {0:d}.", LicenseExpiration );
			}
			else
			{ Engagement = EngagementType.Permanent; }
		}

		private async Task setActivationDetails( ILicense license )
		{
			// HasActivationDetails is tri-state: null for trials, false when the count cannot be
			// obtained, and true when it is known.
			if ( license.LicenseType == LicenseTypes.Trial )
			{
				HasActivationDetails = null;
				return;
			}

			var activationCount = await license.GetActivationsPerformedAsync( );

			if ( !activationCount.HasValue )
			{
				HasActivationDetails = false;
				return;
			}
			
			HasActivationDetails = true;
			ActivationCount = activationCount;
			// 1 gives "1 computer", while 0 or 2 give "0 computers" and "2 computers".
			ActivationCountDescription = ActivationCount == 1
											 ? string.Format( "{0} computer", ActivationCount )
											 : string.Format( "{0} computers", ActivationCount );
			// The remaining count and the priority-support date are fetched only once the
			// performed count is known. Their setters also notify the derived description
			// properties.
			RemainingActivationCount =
				await license.GetActivationsRemainingAsync( );
			PrioritySupportExpiration =
				await license.GetPrioritySupportExpirationDateAsync( );
		}

		private void setBasicLicenseInfo( ILicense license )
		{
			// Does nothing when the constructor receives no license.
			if ( license == null )
				return;

			Serial = license.Serial;
			LicenseText = formatLicenseText( license.LicenseText );

			Product = license.ForProduct;
			// The display name is the product enum's registered description, and Product keeps the
			// raw value for the badge view model.
			ProductName = EnumRegistry.ToDescription( license.ForProduct );

			CustomerNumber = license.CustomerNumber;
			ConcurrentUserCount = license.UserCount;

			LicenseExpiration = license.ExpirationDate;
			// With no expiration date the description is empty rather than null, so the view shows
			// no sentence.
			LicenseExpirationDescription = LicenseExpiration == null
											   ? string.Empty
											   : string.Format( "Your license will expire on {0:d}.",
												   LicenseExpiration );
		}

		private void setInfoFromProductDeployment( IProductDeploymentInformation productDeploymentInfo )
		{
			var productVersion = productDeploymentInfo.ProductVersion;
			var schemaVersion = productDeploymentInfo.SchemaVersion;
			var contentVersion = productDeploymentInfo.ContentVersion;

			ProductVersion = productVersion == null
								 ? string.Empty
								 : productVersion.ToString( 3 );

			SchemaVersion = schemaVersion == null
								? string.Empty
								: schemaVersion.ToString( 3 );
			ContentVersion = contentVersion == null
								 ? string.Empty
								 : contentVersion.ToString( 3 );

			// The "d" format renders both dates in the current culture's short date pattern.
			ProductBuildDate = productDeploymentInfo.ProductBuildDate.ToString( "d" );
			DataPublishDate = productDeploymentInfo.DataPublishDate.ToString( "d" );
			ServerName = productDeploymentInfo.ConnectedServerName;
			CatalogName = productDeploymentInfo.ConnectedCatalogName;
		}

		/// <summary>
		/// Splits the license text into lines of at most 65 characters. For 130 characters, i = 0
		/// and 65 take 65 characters each, i = 130 appends an empty line because the loop condition
		/// uses &lt;=, and i = 195 stops the loop. The final Trim removes that trailing blank line
		/// and the last newline.
		/// </summary>
		private string formatLicenseText( string licenseText )
		{
			var i = 0;
			var builder = new StringBuilder( );

			while ( i <= licenseText.Length )
			{
				builder.AppendLine( licenseText.Substring( i, Math.Min( 65, licenseText.Length - i ) ) );
				i += 65;
			}

			return builder.ToString( ).Trim( );
		}

		public void EmailSupport( )
		{
			// The subject is written with %20 for spaces so it can go straight into the mailto
			// URI, and the customer number is inserted as it stands.
			var subject = string.Format( "Priority%20support%20renewal%20for%20customer%20{0}", CustomerNumber );
			var mailtoLink = string.Format( "mailto:support@vendor.example?subject={0}", subject );
			
			// As with the activations page, the shell opens the default mail client and the
			// returned handle is disposed at once.
			using (Process.Start(mailtoLink))
			{ }
		}
	}
}
