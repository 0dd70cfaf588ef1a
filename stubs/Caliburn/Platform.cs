// STAND-IN: the WPF platform part of Caliburn.Micro (assembly Caliburn.Micro.Platform), which NuGet
// does not serve; only Caliburn.Micro.Core is. It holds what the Odin controls call, written from
// those callers: the XAML namespace http://www.caliburnproject.org, Bind.ModelWithoutContext (binds
// a view model to a view by naming convention), AssemblySource.Instance (where views are looked
// up) and XamlPlatformProvider (marshals to the UI thread that created it). It is not the real
// framework: only the conventions the Odin views use are applied.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
    /// <summary>
    /// The assemblies searched for a view model's view, besides the view model's own assembly.
    /// </summary>
    public static class AssemblySource
    {
        public static readonly IObservableCollection<Assembly> Instance = new BindableCollection<Assembly>();
    }

    /// <summary>
    /// Attached property that binds the model it is set to onto the element's named children:
    /// a button named after a method calls it (enabled by Can[Name]), a text box or text block
    /// shows the property, a Boolean property sets any other element's visibility (a content
    /// control's too), a content control named after another property shows that view model's
    /// view, anything else gets it as DataContext.
    /// </summary>
    public static class Bind
    {
        public static readonly DependencyProperty ModelWithoutContextProperty =
            DependencyProperty.RegisterAttached("ModelWithoutContext", typeof(object), typeof(Bind),
                                                new PropertyMetadata(null, (d, e) => bindModel(e.NewValue, d as FrameworkElement)));

        private static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(Bind),
                                                new PropertyMetadata(null, (d, e) => showView((ContentControl)d, e.NewValue)));

        public static object GetModelWithoutContext(DependencyObject d)
        {
            return d.GetValue(ModelWithoutContextProperty);
        }

        public static void SetModelWithoutContext(DependencyObject d, object value)
        {
            d.SetValue(ModelWithoutContextProperty, value);
        }

        private static void bindModel(object model, FrameworkElement root)
        {
            if (model == null || root == null)
                return;
            FrameworkElement view = root;
            while (!(view is UserControl) && !(view is Window) && view.Parent is FrameworkElement)
                view = (FrameworkElement)view.Parent;
            var viewAware = model as IViewAware;
            if (viewAware != null)
                viewAware.AttachView(view, null);
            foreach (var element in namedElements(root))
                bindElement(model, element);
        }

        private static IEnumerable<FrameworkElement> namedElements(FrameworkElement root)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<FrameworkElement>())
            {
                if (!string.IsNullOrEmpty(child.Name))
                    yield return child;
                // A nested user control is a view (or control) of its own.
                if (child is UserControl)
                    continue;
                foreach (var inner in namedElements(child))
                    yield return inner;
            }
        }

        private static void bindElement(object model, FrameworkElement element)
        {
            Type type = model.GetType();
            MethodInfo method = type.GetMethod(element.Name, Type.EmptyTypes);
            if (method != null && element is ButtonBase)
            {
                ((ButtonBase)element).Click += (s, e) => method.Invoke(model, null);
                if (type.GetProperty("Can" + element.Name) != null)
                    element.SetBinding(UIElement.IsEnabledProperty, new Binding("Can" + element.Name) { Source = model, Mode = BindingMode.OneWay });
                return;
            }

            PropertyInfo property = type.GetProperty(element.Name);
            if (property == null)
                return;
            var binding = new Binding(element.Name) { Source = model, Mode = BindingMode.OneWay };
            bool writable = property.GetSetMethod() != null;
            if (element is TextBox)
            {
                if (writable)
                {
                    binding.Mode = BindingMode.TwoWay;
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                }
                else
                    ((TextBox)element).IsReadOnly = true;
                element.SetBinding(TextBox.TextProperty, binding);
            }
            else if (element is TextBlock)
                element.SetBinding(TextBlock.TextProperty, binding);
            else if (property.PropertyType == typeof(bool))
            {
                binding.Converter = new BooleanToVisibilityConverter();
                element.SetBinding(UIElement.VisibilityProperty, binding);
            }
            else if (element is ContentControl && !(element is ButtonBase))
                element.SetBinding(ModelProperty, binding);
            else
                element.SetBinding(FrameworkElement.DataContextProperty, binding);
        }

        private static void showView(ContentControl host, object model)
        {
            FrameworkElement view = model == null ? null : locateView(model.GetType());
            if (view == null)
            {
                host.Content = model;
                return;
            }
            view.DataContext = model;
            host.Content = view;
            bindModel(model, view);
        }

        /// <summary>
        /// X.YViewModel is shown by X.YView, looked up in the model's assembly and then in
        /// AssemblySource.Instance.
        /// </summary>
        private static FrameworkElement locateView(Type modelType)
        {
            string viewName = modelType.FullName.Replace("ViewModel", "View");
            Type viewType = new[] { modelType.Assembly }.Concat(AssemblySource.Instance)
                                                        .Select(a => a.GetType(viewName))
                                                        .FirstOrDefault(t => t != null);
            return viewType == null ? null : (FrameworkElement)Activator.CreateInstance(viewType);
        }
    }

    /// <summary>
    /// Runs work on the thread (synchronization context) that created it: the UI thread under WPF.
    /// Closing a screen closes its conductor's item, or calls Close() on an attached view.
    /// </summary>
    public class XamlPlatformProvider : IPlatformProvider
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public bool InDesignMode
        {
            get { return false; }
        }

        public bool PropertyChangeNotificationsOnUIThread
        {
            get { return true; }
        }

        private bool isOnUIThread
        {
            get { return _context == null || SynchronizationContext.Current == _context; }
        }

        public void BeginOnUIThread(Action action)
        {
            if (_context == null)
                Task.Run(action);
            else
                _context.Post(_ => action(), null);
        }

        public void OnUIThread(Action action)
        {
            if (isOnUIThread)
                action();
            else
                _context.Send(_ => action(), null);
        }

        public Task OnUIThreadAsync(Func<Task> action)
        {
            if (isOnUIThread)
                return action();
            var completion = new TaskCompletionSource<Task>();
            _context.Post(_ =>
                {
                    try { completion.SetResult(action()); }
                    catch (Exception e) { completion.SetException(e); }
                }, null);
            return completion.Task.Unwrap();
        }

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (isWpfElement(view))
                Views.OnFirstLoad(view, handler);
            else
                handler(view);
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (isWpfElement(view))
                Views.OnLayoutUpdated(view, handler);
            else
                handler(view);
        }

        public object GetFirstNonGeneratedView(object view)
        {
            return view;
        }

        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            var conductor = viewModel is IChild ? ((IChild)viewModel).Parent as IConductor : null;
            if (conductor != null)
                return ct => conductor.CloseItemAsync(viewModel, ct);
            foreach (object view in views)
            {
                MethodInfo close = view.GetType().GetMethod("Close", Type.EmptyTypes);
                if (close != null)
                    return ct =>
                        {
                            close.Invoke(view, null);
                            return Task.FromResult(true);
                        };
            }
            return ct => Task.FromResult(true);
        }

        /// <summary>
        /// Compares type names, so views of other kinds work without loading WPF.
        /// </summary>
        private static bool isWpfElement(object view)
        {
            for (Type type = view == null ? null : view.GetType(); type != null; type = type.BaseType)
                if (type.FullName == "System.Windows.FrameworkElement")
                    return true;
            return false;
        }

        private static class Views
        {
            public static void OnFirstLoad(object view, Action<object> handler)
            {
                var element = (FrameworkElement)view;
                if (element.IsLoaded)
                {
                    handler(view);
                    return;
                }
                RoutedEventHandler loaded = null;
                loaded = (s, e) =>
                    {
                        element.Loaded -= loaded;
                        handler(view);
                    };
                element.Loaded += loaded;
            }

            public static void OnLayoutUpdated(object view, Action<object> handler)
            {
                var element = (FrameworkElement)view;
                EventHandler updated = null;
                updated = (s, e) =>
                    {
                        element.LayoutUpdated -= updated;
                        handler(view);
                    };
                element.LayoutUpdated += updated;
            }
        }
    }
}
