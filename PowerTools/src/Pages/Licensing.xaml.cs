/*
 * Shows known licenses in a grid and lets the user add a key. The page keeps one observable
 * collection and syncs it with the freshly validated list on start-up and after each add.
 */
using KeygenAPI;
using PowerTools.Providers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PowerTools.Pages
{
    /// <summary>
    /// Interaction logic for Licensing.xaml
    /// </summary>
    public partial class Licensing : ModernWpf.Controls.Page
    {
        /// <summary>
        /// Kept for the page's lifetime so the grid sees item-level changes instead of a new
        /// source.
        /// </summary>
        internal ObservableCollection<LicenseDetails> LicenseList = new ObservableCollection<LicenseDetails>();

        public Licensing()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            UpdateLicenseList();
        }

        /// <summary>
        /// Membership uses LicenseDetails equality: entries missing from the new list are removed,
        /// new ones are appended, and unchanged ones stay in place. Changes are collected first
        /// because the collection can't change while it is being enumerated.
        /// </summary>
        internal void UpdateLicenseList()
        {
            List<LicenseDetails> newList = Licenses.GetLicenseDetails();
            List<LicenseDetails> toAdd = new List<LicenseDetails>();
            List<LicenseDetails> toRemove = new List<LicenseDetails>();
            foreach (LicenseDetails detail in LicenseList)
            {
                if (!newList.Contains(detail))
                {
                    toRemove.Add(detail);

                }
            }
            foreach (LicenseDetails detail in newList)
            {
                if (!LicenseList.Contains(detail))
                {
                    toAdd.Add(detail);
                }
            }
            foreach (LicenseDetails detail in toRemove)
            {
                LicenseList.Remove(detail);
            }
            foreach (LicenseDetails detail in toAdd)
            {
                LicenseList.Add(detail);
            }

            dataGrid.ItemsSource = LicenseList;
        }

        private void AddLicense_Click(object sender, RoutedEventArgs e)
        {
            // Empty text is ignored, and Licenses.AddLicense filters duplicates after trimming.
            if (!string.IsNullOrEmpty(NewLicenseKey.Text))
            {
                Licenses.AddLicense(NewLicenseKey.Text);
                UpdateLicenseList();
                NewLicenseKey.Text = string.Empty;
            }
        }
    }
}
