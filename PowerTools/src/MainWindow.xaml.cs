/*
 * Hosts the navigation shell: picking a navigation item turns its Tag text into a page type and
 * sends that type to the content frame.
 */
using System;
using System.Windows;
using PowerTools.Pages;
using SourceChord.FluentWPF;

namespace PowerTools
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : AcrylicWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_ActualThemeChanged(object sender, RoutedEventArgs e)
        {
        }

        private void NavView_ItemInvoked(ModernWpf.Controls.NavigationView sender, ModernWpf.Controls.NavigationViewItemInvokedEventArgs args)
        {
            // Find the Type to navigate to
            Type navPageType = Type.GetType(args.InvokedItemContainer.Tag.ToString());
            // Type.GetType yields null when the Tag names no loadable type, and NavView_Navigate
            // then does nothing.
            NavView_Navigate(navPageType, args.RecommendedNavigationTransitionInfo);

            string itemTitle = args.InvokedItem as string;
            switch (itemTitle)
            {
                case "Home":
                    break;
                case "Licensing":
                    break;
                case "Bluetooth":
                    break;
            }
        }
        private void NavView_Navigate(Type navPageType, ModernWpf.Media.Animation.NavigationTransitionInfo transitionInfo)
        {
            // Get the page type before navigation so you can prevent duplicate
            // entries in the backstack.            
            if (navPageType is not null && navPageType != ContentFrame.CurrentSourcePageType)
            {
                // Reached only for a resolved type that differs from the page already shown, so
                // clicking the current item again adds no back-stack entry.
                ContentFrame.Navigate(navPageType);
            }
        }
    }
}
