/*
 * Hosts the about dialog's WPF content inside a native window whose handle the caller supplies.
 * The constructor points Caliburn.Micro's static IoC hooks at a new SimpleContainer and registers
 * this assembly for view lookup. It then creates the view model and binds the view model's Title
 * to DialogTitle. Each DialogTitle change writes the text into the native window caption through
 * SetWindowText. Close detaches the control from its parent.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Caliburn.Micro;

using Cyvaza.Licensing;

using IoC = Caliburn.Micro.IoC;

namespace Cyvaza.Odin.Controls.About
{
  /// <summary>
  /// Interaction logic for AboutDialogView.xaml
  /// </summary>
  public partial class AboutDialogView : UserControl
  {
    private SimpleContainer _container;
    /// <summary>
    /// Native window that receives the caption; it must stay valid for as long as DialogTitle can
    /// change, because each change calls SetWindowText on it.
    /// </summary>
    private readonly IntPtr _dialogWindow;

    [DllImport("user32.dll", EntryPoint = "SetWindowText", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool SetWindowText(IntPtr hwnd, string value);

    public static readonly DependencyProperty DialogTitleProperty = DependencyProperty.Register("DialogTitle", typeof(string), typeof(AboutDialogView), new PropertyMetadata(default(string), handleDialogTitleChanged));

    public AboutDialogView(LicenseStorage storage, ILicense currentLicense, IProductDeploymentInformation productDeploymentInformation, IntPtr dialogWindow)
    {
      if(storage == null)
        throw new System.ArgumentNullException("storage");
      _dialogWindow = dialogWindow;

      _container = new SimpleContainer();
      AssemblySource.Instance.Add(System.Reflection.Assembly.GetExecutingAssembly());
      // These IoC hooks are static, so every new dialog replaces them for the whole process.
      IoC.BuildUp = _container.BuildUp;
      IoC.GetInstance = _container.GetInstance;
      IoC.GetAllInstances = service => _container.GetAllInstances(service, null);

      InitializeComponent();

      DataContext = new AboutDialogViewModel(storage, currentLicense, productDeploymentInformation);
      // The DataContext is already set and the view model has already chosen its Title, so this
      // binding pushes the first caption to the native window straight away.
      SetBinding(DialogTitleProperty, new Binding("Title"));
    }

    public string DialogTitle
    {
      get
      {
        return (string)GetValue(DialogTitleProperty);
      }
      set
      {
        SetValue(DialogTitleProperty, value);
      }
    }

    public void Close()
    {
      // A parent that is neither a Panel nor a ContentControl leaves the control where it is.
      if (Parent is Panel)
        ((Panel)Parent).Children.Remove(this);
      else if (Parent is ContentControl)
        ((ContentControl)Parent).Content = null;
    }

    private static void handleDialogTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      string title = e.NewValue as string;
      AboutDialogView thisControl = (AboutDialogView) d;
      bool success = SetWindowText(thisControl._dialogWindow, title);
      if(!success)
      {
        // With SetLastError set on the import, the parameterless Win32Exception picks up the last
        // Win32 error code. It is thrown out of the DialogTitle setter or binding update that
        // caused the change.
        throw new Win32Exception();
      }
    }
  }
}
