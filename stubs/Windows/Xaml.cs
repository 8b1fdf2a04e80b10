// Stand-in for the Windows Runtime's XAML UI (Windows.UI.Xaml): plain elements, nothing is drawn. LoadComponent builds a
// control's tree from its embedded .xaml; Screen lets the person at the screen see what opens, type and press buttons.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.Web.Http;
using Windows.Web.Http.Filters;

namespace Windows.UI.Xaml
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum FocusState
    {
        Unfocused,
        Pointer,
        Keyboard,
        Programmatic
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyObject
    {
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public bool Focus(FocusState value) => true;
    }

    public class FrameworkElement : UIElement
    {
        private readonly List<(string Property, string Path, bool TwoWay)> bindings = new List<(string, string, bool)>();
        private DependencyObject parent;
        private object dataContext;
        private INotifyPropertyChanged source;

        public event RoutedEventHandler Loaded;

        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;

        public DependencyObject Parent
        {
            get => parent;
            internal set
            {
                parent = value;
                Rebind();
            }
        }

        /// <summary>The element's own data context, or else its parent's.</summary>
        public object DataContext
        {
            get => dataContext ?? (Parent as FrameworkElement)?.DataContext;
            set
            {
                dataContext = value;
                Rebind();
            }
        }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren => Enumerable.Empty<FrameworkElement>();

        internal void RaiseLoaded() => Loaded?.Invoke(this, new RoutedEventArgs());

        internal void AddBinding(string property, string path, bool twoWay)
        {
            bindings.Add((property, path, twoWay));
            Rebind();
        }

        /// <summary>Reads every bound value from the data context again and follows its changes.</summary>
        private void Rebind()
        {
            if (source != null) source.PropertyChanged -= SourceChanged;
            source = bindings.Count > 0 ? DataContext as INotifyPropertyChanged : null;
            if (source != null) source.PropertyChanged += SourceChanged;
            foreach (var binding in bindings) Pull(binding.Property, binding.Path);
            foreach (var child in LogicalChildren) child.Rebind();
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (var binding in bindings.Where(b => b.Path == e.PropertyName)) Pull(binding.Property, binding.Path);
        }

        private void Pull(string property, string path)
        {
            var context = DataContext;
            var value = context?.GetType().GetProperty(path)?.GetValue(context);
            // Every bound value is stored as its ToString() form, and null stays null. UWP's
            // binding passes the value itself to the target property.
            if (context != null) GetType().GetProperty(property).SetValue(this, value?.ToString());
        }

        /// <summary>Writes an element's new value into the data context for its two-way bindings.</summary>
        protected void Push(string property, object value)
        {
            var context = DataContext;
            foreach (var binding in bindings.Where(b => b.TwoWay && b.Property == property && context != null))
            {
                context.GetType().GetProperty(binding.Path)?.SetValue(context, value);
            }
        }
    }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();

        /// <summary>
        /// The bounds are fixed at 1280 by 800 here, while UWP reports the size of the app's actual
        /// window.
        /// </summary>
        public Rect Bounds { get; } = new Rect(0, 0, 1280, 800);
    }

    /// <summary>The person at the screen: every popup that opens and every dialog that shows is announced here.</summary>
    public static class Screen
    {
        public static event EventHandler Shown;

        internal static void Announce(FrameworkElement shown) => Shown?.Invoke(shown, EventArgs.Empty);

        /// <summary>The elements of a control's tree, as the person at the screen sees them.</summary>
        public static IEnumerable<object> Walk(object element)
        {
            yield return element;
            var children = element switch
            {
                Controls.UserControl control => new object[] { control.Content },
                Controls.Panel panel => panel.Children,
                _ => Enumerable.Empty<object>()
            };
            foreach (var descendant in children.Where(c => c != null).SelectMany(Walk)) yield return descendant;
        }
    }

    public static class VisualStateManager
    {
        /// <summary>
        /// GoToState returns true without changing anything, whether the state exists or not. UWP
        /// returns false for a state name it cannot find.
        /// </summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions) => true;
    }

    public class Application
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>Builds the component's tree from the .xaml embedded beside it under the locator's file name.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var assembly = component.GetType().Assembly;
            var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(Path.GetFileName(resourceLocator.AbsolutePath)));
            using var stream = assembly.GetManifestResourceStream(name);
            var root = XDocument.Load(stream).Root;
            Apply(component, root, component);
            foreach (var child in root.Elements().Select(e => Build(e, component)).Where(c => c != null))
            {
                AddChild(component, child);
            }
        }

        private static UIElement Build(XElement element, object component)
        {
            var type = element.Name.LocalName.Contains('.') ? null : typeof(Application).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == element.Name.LocalName && typeof(UIElement).IsAssignableFrom(t));
            if (type == null)
            {
                // An element whose type is not defined in this assembly, or a property element (a
                // dotted name), is skipped along with its whole subtree. UWP's XAML parser instead
                // fails on an unknown element type.
                return null;
            }
            var built = (UIElement)Activator.CreateInstance(type);
            Apply(built, element, component);
            foreach (var child in element.Elements().Select(e => Build(e, component)).Where(c => c != null))
            {
                AddChild(built, child);
            }
            return built;
        }

        private static void AddChild(object parent, UIElement child)
        {
            switch (parent)
            {
                case Panel panel: panel.Children.Add(child); break;
                case UserControl userControl: userControl.Content = child; break;
                case ContentControl contentControl: contentControl.Content = child; break;
            }
        }

        private static void Apply(object target, XElement element, object component)
        {
            const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var name = attribute.Name.LocalName;
                var value = attribute.Value;
                if (attribute.Name == Xaml + "Name")
                {
                    component.GetType().GetField(value, Members)?.SetValue(component, target);
                    continue;
                }
                // Attached properties (dotted names) and attributes in other namespaces are
                // dropped here, while UWP applies them.
                if (attribute.Name.Namespace != XNamespace.None || name.Contains('.'))
                {
                    continue;
                }
                var eventInfo = target.GetType().GetEvent(name);
                // Only a {Binding Name ...} form is recognised, with TwoWay found by a text search
                // for Mode=TwoWay. Any other value that starts with a brace is ignored here, where
                // UWP resolves the markup extension.
                var binding = Regex.Match(value, @"^\{Binding\s+(\w+)(.*)\}$");
                var property = target.GetType().GetProperty(name);
                if (eventInfo != null)
                {
                    var handler = component.GetType().GetMethod(value, Members);
                    eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, component, handler));
                }
                else if (binding.Success)
                {
                    ((FrameworkElement)target).AddBinding(name, binding.Groups[1].Value, binding.Groups[2].Value.Contains("Mode=TwoWay"));
                }
                else if (!value.StartsWith("{") && property != null && property.CanWrite)
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    if (type.IsEnum)
                    {
                        property.SetValue(target, Enum.Parse(type, value));
                    }
                    else if (type != typeof(double) || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        property.SetValue(target, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get => content;
            set
            {
                content = value;
                if (value is FrameworkElement element) element.Parent = this;
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Content is FrameworkElement element ? new[] { element } : base.LogicalChildren;
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get => content;
            set
            {
                content = value;
                if (value is FrameworkElement element) element.Parent = this;
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Content is FrameworkElement element ? new[] { element } : base.LogicalChildren;
    }

    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner) => this.owner = owner;

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            if (item is FrameworkElement element) element.Parent = owner;
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel() => Children = new UIElementCollection(this);

        public UIElementCollection Children { get; }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Children.OfType<FrameworkElement>();
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public object Source { get; set; }
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public class TextBox : Control
    {
        private string text = "";

        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        /// <summary>Typed text; a two-way binding carries it into the data context.</summary>
        public string Text
        {
            get => text;
            set
            {
                if (text == value) return;
                text = value;
                Push(nameof(Text), value);
            }
        }
    }

    public class PasswordBox : Control
    {
        private string password = "";

        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        /// <summary>Typed password; a two-way binding carries it into the data context.</summary>
        public string Password
        {
            get => password;
            set
            {
                if (password == value) return;
                password = value;
                Push(nameof(Password), value);
            }
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>The person at the screen presses the button.</summary>
        public void Press() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class AppBarButton : Button
    {
    }

    public enum ContentDialogResult
    {
        None,
        Primary,
        Secondary
    }

    public class ContentDialog : ContentControl
    {
        private TaskCompletionSource<ContentDialogResult> showing;

        /// <summary>
        /// Both button flags default to false here and are never checked when a button is pressed,
        /// unlike UWP, where they default to true and disable the buttons.
        /// </summary>
        public bool IsPrimaryButtonEnabled { get; set; }
        public bool IsSecondaryButtonEnabled { get; set; }
        public string PrimaryButtonText { get; set; }
        public string SecondaryButtonText { get; set; }
        public ICommand PrimaryButtonCommand { get; set; }
        public ICommand SecondaryButtonCommand { get; set; }
        public object PrimaryButtonCommandParameter { get; set; }
        public object SecondaryButtonCommandParameter { get; set; }

        /// <summary>Shows the dialog: its content is loaded, the dialog announced; completes once it is hidden.</summary>
        public Task<ContentDialogResult> ShowAsync()
        {
            // A second ShowAsync replaces the pending task, and the first is never completed. UWP
            // throws if a dialog is shown while another is open.
            showing = new TaskCompletionSource<ContentDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            (Content as FrameworkElement)?.RaiseLoaded();
            Screen.Announce(this);
            return showing.Task;
        }

        public void Hide() => showing?.TrySetResult(ContentDialogResult.None);

        /// <summary>The person at the screen presses the primary button: its command runs, then the dialog closes.</summary>
        public void PressPrimaryButton() => Press(PrimaryButtonCommand, PrimaryButtonCommandParameter, ContentDialogResult.Primary);

        public void PressSecondaryButton() => Press(SecondaryButtonCommand, SecondaryButtonCommandParameter, ContentDialogResult.Secondary);

        private void Press(ICommand command, object parameter, ContentDialogResult result)
        {
            if (command != null && command.CanExecute(parameter)) command.Execute(parameter);
            showing?.TrySetResult(result);
        }
    }

    public sealed class WebViewNavigationStartingEventArgs
    {
        internal WebViewNavigationStartingEventArgs(Uri uri) => Uri = uri;

        public Uri Uri { get; }
    }

    public sealed class WebViewNavigationCompletedEventArgs
    {
        internal WebViewNavigationCompletedEventArgs(Uri uri, bool isSuccess)
        {
            Uri = uri;
            IsSuccess = isSuccess;
        }

        public Uri Uri { get; }
        public bool IsSuccess { get; }
    }

    /// <summary>Sends through the shared-cookie transport and follows redirects; runs no script and submits no form.</summary>
    public sealed class WebView : FrameworkElement
    {
        private CancellationTokenSource navigation;

        public event TypedEventHandler<WebView, WebViewNavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;

        public void NavigateWithHttpRequestMessage(HttpRequestMessage requestMessage)
        {
            var cancellation = navigation = new CancellationTokenSource();
            // Navigation runs on a thread-pool thread, so both navigation events fire off the
            // caller's thread, unlike UWP, which raises them on the UI thread.
            Task.Run(() => NavigateAsync(requestMessage, cancellation.Token));
        }

        public void Stop() => navigation?.Cancel();

        private async Task NavigateAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var transport = new HttpBaseProtocolFilter { AllowAutoRedirect = false };
            var success = false;
            try
            {
                for (var hops = 0; ; hops++)
                {
                    NavigationStarting?.Invoke(this, new WebViewNavigationStartingEventArgs(request.RequestUri));
                    var response = await transport.SendRequestAsync(request).AsTask(cancellationToken);
                    var status = (int)response.StatusCode;
                    if (status < 300 || status > 399 || response.Headers.Location == null || hops == 20)
                    {
                        success = response.IsSuccessStatusCode;
                        break;
                    }
                    request = new HttpRequestMessage(HttpMethod.Get, new Uri(request.RequestUri, response.Headers.Location));
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
            }
            if (!cancellationToken.IsCancellationRequested)
            {
                NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs(request.RequestUri, success));
            }
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public sealed class Popup : FrameworkElement
    {
        private UIElement child;
        private bool isOpen;

        public event EventHandler<object> Closed;

        public UIElement Child
        {
            get => child;
            set
            {
                child = value;
                if (value is FrameworkElement element) element.Parent = this;
            }
        }

        /// <summary>Opening loads the child and announces the popup; closing raises Closed.</summary>
        public bool IsOpen
        {
            get => isOpen;
            set
            {
                if (isOpen == value) return;
                isOpen = value;
                if (value)
                {
                    (child as FrameworkElement)?.RaiseLoaded();
                    Screen.Announce(this);
                }
                else
                {
                    Closed?.Invoke(this, null);
                }
            }
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage
    {
        /// <summary>
        /// The stream is never read and the task completes at once, so no image is decoded, unlike
        /// UWP.
        /// </summary>
        public Task SetSourceAsync(Storage.Streams.IRandomAccessStream streamSource) => Task.CompletedTask;
    }
}
