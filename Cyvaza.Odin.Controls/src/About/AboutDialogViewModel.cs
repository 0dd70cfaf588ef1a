/*
 * Conducts the about dialog's screens, one active at a time, and rebuilds its screen list in
 * response to messages on a private EventAggregator. Home is an about screen followed by three
 * renewal screens when a usable license exists, or a single unlicensed screen when it does not.
 * Child screens share the aggregator: RenewalProgressMessage steps through the list,
 * EnterLicenseInfoMessage swaps in one license-entry screen, and Back and DialogClose publish
 * NavigateMessage to rebuild home or close. _isHome drives IsBackVisible.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Caliburn.Micro;

using Cyvaza.Licensing;

namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// Handlers compare these messages by reference. Any NavigateMessage instance other than Exit
  /// clears the screens, and only Home rebuilds them.
  /// </summary>
  public class NavigateMessage
  {
    public static readonly NavigateMessage Home = new NavigateMessage();
    public static readonly NavigateMessage Exit = new NavigateMessage();
  }
  public class AboutDialogViewModel : Conductor<Screen>.Collection.OneActive,
    IHandle<RenewalProgressMessage>,
    IHandle<EnterLicenseInfoMessage>,
    IHandle<NavigateMessage>
  {
    private readonly LicenseStorage _storage;
    private readonly ILicense _currentLicense;
    private readonly EventAggregator _eventAggregator;
    private readonly IProductDeploymentInformation _productDeploymentInformation;
    private bool _isHome;
    private string _title;

    public AboutDialogViewModel(LicenseStorage storage, ILicense currentLicense, IProductDeploymentInformation productDeploymentInformation)
    {
      if(storage == null)
        throw new ArgumentNullException("storage");
      if(productDeploymentInformation == null)
        throw new ArgumentNullException("productDeploymentInformation");
      // This replaces Caliburn.Micro's global platform provider before any screen is added or
      // activated.
      PlatformProvider.Current = new XamlPlatformProvider();
      // An InvalidLicense is treated the same as no license, so home shows the unlicensed screen.
      _currentLicense = currentLicense is InvalidLicense ? null : currentLicense;
      _storage = storage;
      _productDeploymentInformation = productDeploymentInformation;
      _eventAggregator = new EventAggregator();
      // The subscription is what routes the three IHandle messages published by child screens back
      // to this instance.
      _eventAggregator.Subscribe(this);
      navigateHome();

      // navigateHome adds at least one screen on both of its branches, so First() has an item to
      // return.
      ActiveItem = Items.First();
    }

    public string Title
    {
      get
      {
        return _title;
      }
      set
      {
        if(value == _title)
          return;
        _title = value;
        NotifyOfPropertyChange(() => Title);
      }
    }

    public bool IsBackVisible
    {
      get
      {
        return !_isHome;
      }
    }

    public bool CanBack
    {
      get
      {
        return true;
      }
    }

    public bool CanDialogClose
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Activating any item other than the first counts as leaving home. Null or the first item
    /// leaves _isHome unchanged.
    /// </summary>
    public override Task ActivateItemAsync(Screen item, CancellationToken cancellationToken = default(CancellationToken))
    {
      if(item != null && item != Items.FirstOrDefault())
        navigateFromHome();
      return base.ActivateItemAsync(item, cancellationToken);
    }
    async Task IHandle<RenewalProgressMessage>.HandleAsync(RenewalProgressMessage message, CancellationToken cancellationToken)
    {
      // Moves one screen forward or back; stepping past the last screen closes the dialog, and
      // stepping back to the first is home again.
      int offset = message.IsForward ? 1 : -1;
      // With an about screen and three renewal screens (4 items), forward from index 3 gives 4 and
      // closes the dialog. Back from index 1 gives 0, which marks home again.
      int newIndex = Items.IndexOf(ActiveItem) + offset;

      // After closing, newIndex is out of range, so the assignment below is skipped.
      if (newIndex >= Items.Count)
        await TryCloseAsync();

      if (newIndex >= 0 && newIndex < Items.Count)
        ActiveItem = Items[newIndex];

      if (newIndex == 0)
      {
        _isHome = true;
        NotifyOfPropertyChange(() => IsBackVisible);
      }
    }

    Task IHandle<EnterLicenseInfoMessage>.HandleAsync(EnterLicenseInfoMessage message, CancellationToken cancellationToken)
    {
      // ActiveItem is cleared first so no screen stays active while the list is emptied.
      ActiveItem = null;
      Items.Clear();

      // A message matching neither instance leaves the list empty and ActiveItem null.
      if (message == EnterLicenseInfoMessage.Serial)
        addEnterSerialScreen();

      if (message == EnterLicenseInfoMessage.LicenseText)
        addEnterLicenseScreen();

      ActiveItem = Items.FirstOrDefault();
      // The entry screen is the only item, so ActivateItemAsync does not count it as leaving home.
      navigateFromHome();
      return Task.CompletedTask;
    }

    async Task IHandle<NavigateMessage>.HandleAsync(NavigateMessage message, CancellationToken cancellationToken)
    {
      if (message == NavigateMessage.Exit)
      {
        await TryCloseAsync();
        return;
      }

      ActiveItem = null;
      Items.Clear();

      if (message == NavigateMessage.Home)
        navigateHome();

      ActiveItem = Items.FirstOrDefault();
    }

    public void Back()
    {
      // Back always rebuilds home from scratch rather than stepping one screen back. The publish
      // task is not awaited.
      _eventAggregator.PublishOnUIThreadAsync(NavigateMessage.Home);
    }

    public void DialogClose()
    {
      _eventAggregator.PublishOnUIThreadAsync(NavigateMessage.Exit);
    }

    private void navigateHome()
    {
      addHomeScreens();
      _isHome = true;
      NotifyOfPropertyChange(() => IsBackVisible);
    }

    private void navigateFromHome()
    {
      _isHome = false;
      NotifyOfPropertyChange(() => IsBackVisible);
    }

    private void addHomeScreens()
    {
      // Both branches set Title, so the caption follows whichever home set is built.
      if (_currentLicense is null)
        addUnlicensedScreens();
      else
      {
        addAboutScreens(_currentLicense, _storage);
        addRenewalScreens();
      }
    }

    private void addEnterLicenseScreen()
    {
      Title = "Enter License Text";
      Items.Add(new EnterLicenseTextViewModel(_productDeploymentInformation, _storage));
    }
    private void addEnterSerialScreen()
    {
      Title = "Enter Serial";
      Items.Add(new EnterSerialViewModel(_storage, _productDeploymentInformation));
    }

    private void addRenewalScreens()
    {
      // This order is the order RenewalProgressMessage steps through.
      Items.Add(new RenewLicenseViewModel(_eventAggregator));
      Items.Add(new RenewLicenseReviewViewModel(_eventAggregator));
      Items.Add(new RenewLicenseConfirmViewModel(_eventAggregator));
    }

    private void addAboutScreens(ILicense currentLicense, LicenseStorage storage)
    {
      Title = string.Format("About {0} {1}", _productDeploymentInformation.ProductName, _productDeploymentInformation.ProductVersion.ToString(2));
      AboutViewModel aboutScreen = new AboutViewModel(_eventAggregator, currentLicense, storage, _productDeploymentInformation);
      Items.Add(aboutScreen);
    }

    private void addUnlicensedScreens()
    {
      Title = string.Format("About {0} {1}", _productDeploymentInformation.ProductName, _productDeploymentInformation.ProductVersion.ToString(2));
      UnlicensedViewModel unlicensedScreen = new UnlicensedViewModel(_eventAggregator, _productDeploymentInformation);
      Items.Add(unlicensedScreen);
    }
  }
}
