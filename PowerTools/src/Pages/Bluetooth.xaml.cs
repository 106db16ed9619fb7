/*
 * Runs the beltpack upgrade page. Loading it starts a connection manager with a LicenseHandler,
 * binds the manager's connected-beltpack collection to the grid and streams its trace text into
 * the log box. Unloading stops the manager and detaches the handlers. Each row button runs that
 * row's next upgrade step.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using WirelessUSB;
using WirelessUSB.Enums;
using WirelessUSB.Processors;


namespace PowerTools.Pages
{
    /// <summary>
    /// Interaction logic for Bluetooth.xaml
    /// </summary>
    public partial class Bluetooth : ModernWpf.Controls.Page
    {
        /// <summary>
        /// Null until Page_Loaded runs; Page_Unloaded and Button_Click assume it is set.
        /// </summary>
        ConnectionManager? manager;
        public Bluetooth()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, System.EventArgs e)
        {
           
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            manager = new ConnectionManager(new LicenseHandler());
            manager.RunAutomatically();
            manager.ConnectedBeltpacks.CollectionChanged += ConnectedBeltpacks_CollectionChanged;
            manager.UpdatedTrace += Manager_UpdatedTrace;
            dataGrid.ItemsSource = manager.ConnectedBeltpacks;
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Each load starts its own manager, so the one started here ends with the page.
            manager!.Stop();
            manager.ConnectedBeltpacks.CollectionChanged -= ConnectedBeltpacks_CollectionChanged;
            manager.UpdatedTrace -= Manager_UpdatedTrace;
        }
        private void Manager_UpdatedTrace(object? sender, WirelessUSB.TraceInformation newTrace)
        {
            // Trace events may arrive off the UI thread, so the text box is only touched through
            // its dispatcher, and Invoke blocks until the append has run.
            Logger.Dispatcher.Invoke(() =>
            {
                Logger.AppendText(newTrace.Trace + Environment.NewLine);
            });
            Logger.Dispatcher.Invoke(() =>
            {
                Logger.ScrollToEnd();
            });
        }
        private void ConnectedBeltpacks_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement? element = sender as FrameworkElement;
            // The clicked button sits in a grid row whose DataContext is that row's beltpack.
            ConnectedBeltpack? cb = element!.DataContext as ConnectedBeltpack;
            // Disabling the button stops the same step from being started twice from one row.
            element.IsEnabled = false;
            if(cb!.NextStep == NextStep.AddAdditionalDataToFirmware)
            {
                BluetoothInfo.Visibility = Visibility.Visible;
            }
            else
            {
                BluetoothInfo.Visibility = Visibility.Hidden;
            }
            manager!.PerformUpgrade(cb.NextStep, cb.BPSerialPort, cb.ProcessCommunication);
        }
    }
}
