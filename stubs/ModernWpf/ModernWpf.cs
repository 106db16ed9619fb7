// Stand-in for the ModernWpfUI control library, used only where its package is not served (machines
// other than Windows, where WPF builds but does not run). It holds only what PowerTools' XAML and
// code use, as plain WPF controls without the library's look.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Markup;
using ModernWpf.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf")]
[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls")]

namespace ModernWpf
{
    public enum ApplicationTheme { Light, Dark }

    public enum ElementTheme { Default, Light, Dark }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public class ThemeManager
    {
        public static readonly RoutedEvent ActualThemeChangedEvent = EventManager.RegisterRoutedEvent(
            "ActualThemeChanged", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(ThemeManager));

        public static ThemeManager Current { get; } = new ThemeManager();

        public ApplicationTheme? ApplicationTheme { get; set; }

        /// <summary>
        /// With no theme set, this stub reports Light, whereas ModernWpf then follows the system's
        /// app theme.
        /// </summary>
        public ApplicationTheme ActualApplicationTheme => ApplicationTheme ?? ModernWpf.ApplicationTheme.Light;

        public static void AddActualThemeChangedHandler(DependencyObject element, RoutedEventHandler handler)
        {
            ((UIElement)element).AddHandler(ActualThemeChangedEvent, handler);
        }
    }

    public class ThemeResources : ResourceDictionary
    {
    }

    public class XamlControlsResources : ResourceDictionary
    {
    }
}

namespace ModernWpf.Controls
{
    public class Page : System.Windows.Controls.Page
    {
    }

    public class Frame : System.Windows.Controls.Frame
    {
        public Type CurrentSourcePageType { get; private set; }

        public bool Navigate(Type sourcePageType)
        {
            CurrentSourcePageType = sourcePageType;
            return Navigate(Activator.CreateInstance(sourcePageType));
        }
    }

    public enum NavigationViewBackButtonVisible { Collapsed, Visible, Auto }

    public class NavigationView : System.Windows.Controls.ContentControl
    {
        public IList MenuItems { get; } = new ArrayList();
        public bool IsSettingsVisible { get; set; }
        public NavigationViewBackButtonVisible IsBackButtonVisible { get; set; }

        /// <summary>
        /// Nothing in this stub raises ItemInvoked, so its handlers never run; ModernWpf raises it
        /// when an item is invoked.
        /// </summary>
        public event TypedEventHandler<NavigationView, NavigationViewItemInvokedEventArgs> ItemInvoked;
    }

    public class NavigationViewItem : System.Windows.Controls.ContentControl
    {
    }

    public class NavigationViewItemInvokedEventArgs : EventArgs
    {
        public object InvokedItem { get; init; }
        public NavigationViewItem InvokedItemContainer { get; init; }
        public NavigationTransitionInfo RecommendedNavigationTransitionInfo { get; init; }
    }

    public static class ControlHelper
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.RegisterAttached(
            "PlaceholderText", typeof(string), typeof(ControlHelper));

        /// <summary>
        /// The text is only stored here and no control shows it, unlike ModernWpf, which displays
        /// it in an empty text box.
        /// </summary>
        public static void SetPlaceholderText(DependencyObject element, string value)
        {
            element.SetValue(PlaceholderTextProperty, value);
        }
    }
}

namespace ModernWpf.Media.Animation
{
    public class NavigationTransitionInfo
    {
    }
}
