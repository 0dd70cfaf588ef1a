using System;

using Caliburn.Micro;

namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// One step of the licence renewal that the About dialog steps through by index: Next moves to
  /// the following step (past the last one the dialog closes), Previous to the one before.
  /// </summary>
  public abstract class RenewalStepViewModel : Screen
  {
    private readonly IEventAggregator _eventAggregator;

    protected RenewalStepViewModel(IEventAggregator eventAggregator)
    {
      if(eventAggregator == null)
        throw new ArgumentNullException("eventAggregator");
      _eventAggregator = eventAggregator;
    }

    public void Next()
    {
      _eventAggregator.PublishOnUIThreadAsync(RenewalProgressMessage.Forward);
    }

    public void Previous()
    {
      _eventAggregator.PublishOnUIThreadAsync(RenewalProgressMessage.Backward);
    }
  }

  /// <summary>
  /// First renewal step, reached from the About screen's renewal link.
  /// </summary>
  public class RenewLicenseViewModel : RenewalStepViewModel
  {
    public RenewLicenseViewModel(IEventAggregator eventAggregator)
      : base(eventAggregator)
    {
      DisplayName = "Renew License";
    }
  }

  /// <summary>
  /// Second renewal step: the renewal is reviewed before it is confirmed.
  /// </summary>
  public class RenewLicenseReviewViewModel : RenewalStepViewModel
  {
    public RenewLicenseReviewViewModel(IEventAggregator eventAggregator)
      : base(eventAggregator)
    {
      DisplayName = "Review Renewal";
    }
  }

  /// <summary>
  /// Last renewal step: Next confirms and closes the dialog.
  /// </summary>
  public class RenewLicenseConfirmViewModel : RenewalStepViewModel
  {
    public RenewLicenseConfirmViewModel(IEventAggregator eventAggregator)
      : base(eventAggregator)
    {
      DisplayName = "Confirm Renewal";
    }
  }
}
