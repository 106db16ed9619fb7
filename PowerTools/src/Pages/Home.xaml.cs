/*
 * Backs the home page: a theme toggle, a button that launches the installed update shortcut, and a
 * parser that turns a version XML stream into an update report. The parser reads each element
 * under the root as an update type and each Version child as a version and download location. It
 * passes both to VersionChecker.HandleUpdate and collects the text that comes back.
 */
using Microsoft.Win32;
using PowerTools.Providers;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ModernWpf;


namespace PowerTools.Pages
{
    /// <summary>
    /// Interaction logic for Home.xaml
    /// </summary>
    public partial class Home : ModernWpf.Controls.Page
    {
        public Home()
        {
            InitializeComponent();
        }



        private void ToggleTheme(object sender, RoutedEventArgs e)
        {
            // ActualApplicationTheme is the resolved theme, so a system-driven Dark also flips to
            // an explicit Light.
            if (ThemeManager.Current.ActualApplicationTheme == ApplicationTheme.Dark)
            {
                ThemeManager.Current.ApplicationTheme = ApplicationTheme.Light;
            }
            else
            {
                ThemeManager.Current.ApplicationTheme = ApplicationTheme.Dark;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\PowerTools\PowerTools Update.lnk");
                startInfo.CreateNoWindow = true;
                // Shell execution is needed to open a .lnk shortcut; a missing shortcut lands in
                // the catch and its message is shown.
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }
        private string OpenVersions(MemoryStream stream)
        {
            StringBuilder changes = new StringBuilder();
            try
            {
                changes.Append("Checking for updates...\n");
                // Bytes are read as ASCII, so characters outside that range do not survive into
                // the XML.
                var versionString = Encoding.ASCII.GetString(stream.ToArray());
                System.Xml.XmlDocument doc = new();
                doc.LoadXml(versionString);
                changes.Append("Loaded in new information...\n");
                foreach (System.Xml.XmlNode node in doc.ChildNodes[0]!.ChildNodes)
                {
                    if (node.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        string nodeName = node.Name;
                        foreach (System.Xml.XmlNode subnode in node.ChildNodes)
                        {
                            if (subnode.NodeType == System.Xml.XmlNodeType.Element && subnode.Name.Equals("Version", StringComparison.OrdinalIgnoreCase))
                            {
                                // The Number attribute goes through ParseVersion, so a path-like
                                // value keeps only its last segment and unparseable text becomes
                                // 0.0.
                                System.Version version = VersionChecker.ParseVersion(subnode.Attributes["Number"]!.Value!);
                                changes.Append(VersionChecker.HandleUpdate(version, nodeName, subnode.InnerText));
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception stops the scan but keeps the lines gathered so far.
                changes.Append("Error: " + ex.Message);
            }
            return changes.ToString();
        }




    }
}
