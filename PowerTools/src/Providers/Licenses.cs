/*
 * Stores license keys in an XML file under the user's roaming application data folder and
 * validates them through Keygen. Reading and writing both go through GetLicenseXml, which falls
 * back to an empty Licenses document when the file is absent. The code treats the second top-level
 * node, after the XML declaration, as the Licenses root.
 */
using KeygenAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PowerTools.Providers
{
    internal class Licenses
    {
        internal static String GetLicenseFileName()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalroVia PowerTools"), "knownlicenses.xml");
        }
        /// <summary>
        /// Retrieves the Licenses from disk
        /// </summary>
        internal static List<string> GetLicensesFromDisk()
        {
            XmlDocument doc = GetLicenseXml();
            List<string> keys = new List<string>();
            // The root is taken to be the second top-level node, as in the fallback document, so
            // with fewer than two top-level nodes no keys are returned.
            if (doc.ChildNodes.Count>1)
            {

                foreach (XmlNode node in doc.ChildNodes[1]!.ChildNodes)
                {
                    // Only License elements with a Key attribute count; other nodes and attributes
                    // are ignored.
                    if (node.NodeType == XmlNodeType.Element && node.Name == "License" && node.Attributes!["Key"]!=null)
                    {
                        keys.Add(node.Attributes["Key"]!.Value!.Trim());
                    }
                }
            }
            return keys;
        }


        private static XmlDocument GetLicenseXml()
        {
            XmlDocument doc = new();
            String licenseFilePath = GetLicenseFileName();
            if (File.Exists(licenseFilePath))
            {
                doc.Load(licenseFilePath);
            }
            else
            {
                //attempt to correct
                doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Licenses></Licenses>");
            }
            return doc;
        }
        internal static bool WriteLicenseToDisk(string license)
        {
            XmlDocument doc = GetLicenseXml();
            XmlNode licenseNode = doc.CreateElement("License");
            XmlAttribute attribute = doc.CreateAttribute("Key");
            attribute.Value = license;
            licenseNode.Attributes!.Append(attribute);
            XmlAttribute addedTime = doc.CreateAttribute("Added");
            // Added holds the local time in the current culture's default format.
            addedTime.Value = DateTime.Now.ToString();
            licenseNode.Attributes!.Append(addedTime);
            doc.ChildNodes[1]!.AppendChild(licenseNode);
            String fileName = GetLicenseFileName();
            if (!Directory.Exists(fileName))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
            }
            doc.Save(GetLicenseFileName());
            // Returns true whenever Save does not throw.
            return true;
        }

        internal static List<LicenseDetails> GetLicenseDetails()
        {
            List<LicenseDetails> licenses = new List<LicenseDetails>();
            List<string> knownLicenses = GetLicensesFromDisk();
            Keygen keygen = new Keygen();
            foreach (string knownLicense in knownLicenses)
            {
                try
                {
                    // Each key is validated in turn by waiting on the async call. A key whose
                    // validation throws is logged to the console and left out, so the list can be
                    // shorter than the keys on disk.
                    var license = keygen.ValidateLicense(knownLicense).Result;
                    licenses.Add(license);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            return licenses;
        }

        internal static void AddLicense(string newLicense)
        {
            // Trimming matches how keys are read back, so " ABC " and "ABC" count as the same key;
            // the comparison is case-sensitive.
            string license = newLicense.Trim();
            if (!GetLicensesFromDisk().Contains(license))
            {
                WriteLicenseToDisk(license);
            }
        }
    }
}
