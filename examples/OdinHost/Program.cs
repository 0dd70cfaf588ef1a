using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;

using Cyvaza.Licensing;
using Cyvaza.Odin.Controls.About;

namespace OdinHost
{
  /// <summary>
  /// Shows the About dialog the way a calling program does: it hands in where the licence is
  /// stored, the licence it runs under (none here unless one was stored) and its deployment
  /// information. Runs on Windows (WPF).
  /// </summary>
  public static class Program
  {
    [STAThread]
    public static int Main(string[] args)
    {
      // The licence file: the first argument, or OdinHost.lic beside the program.
      string licensePath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OdinHost.lic");
      var storage = new FileLicenseStorage(licensePath);
      ILicense currentLicense = storage.Load();

      var window = new HostWindow { Width = 640, Height = 480 };
      IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
      window.Content = new AboutDialogView(storage, currentLicense, new HostDeploymentInformation(), handle);
      return new Application().Run(window);
    }
  }

  /// <summary>
  /// Closes when the dialog takes itself out (AboutDialogView.Close clears the content).
  /// </summary>
  public class HostWindow : Window
  {
    protected override void OnContentChanged(object oldContent, object newContent)
    {
      base.OnContentChanged(oldContent, newContent);
      if (oldContent != null && newContent == null)
        Close();
    }
  }

  /// <summary>
  /// What this host program tells the dialog about its deployment.
  /// </summary>
  public class HostDeploymentInformation : IProductDeploymentInformation
  {
    public bool IsCustomerNumberReadOnly { get { return false; } }
    public string CustomerNumber { get; set; }
    public string ProductName { get { return "Genesis R&D"; } }
    public LicensedProducts Product { get { return LicensedProducts.Genesis; } }
    public DateTimeOffset ProductBuildDate
    {
      get { return DeploymentInfoHelper.RetrieveLinkerTimestamp(Assembly.GetExecutingAssembly().Location); }
    }
    // A version the product's key ranges hold, as the licence check looks the key up by it.
    public Version ProductVersion { get { return ProductRegistry.GetHighestMajorVersionForProduct(Product); } }
    public Version SchemaVersion { get { return new Version(1, 0, 0); } }
    public Version ContentVersion { get { return new Version(1, 0, 0); } }
    public DateTimeOffset DataPublishDate { get { return DateTimeOffset.Now; } }
    public string ConnectedServerName { get { return Environment.MachineName; } }
    public string ConnectedCatalogName { get { return "Genesis"; } }
  }
}
