namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// Moves the About dialog one renewal step forward or back; the two instances are the only
  /// values sent.
  /// </summary>
  public class RenewalProgressMessage
  {
    public static readonly RenewalProgressMessage Forward = new RenewalProgressMessage(ProgressType.Forward);
    public static readonly RenewalProgressMessage Backward = new RenewalProgressMessage(ProgressType.Backward);

    private readonly ProgressType _progress;

    public RenewalProgressMessage(ProgressType progress)
    {
      _progress = progress;
    }

    public ProgressType Progress
    {
      get
      {
        return _progress;
      }
    }

    public bool IsForward
    {
      get
      {
        return _progress == ProgressType.Forward;
      }
    }
  }
}
