/*
 * Exercises the licence store, licence lookup, version parsing and the Bluetooth upgrade step
 * against a licence server that these tests expect to refuse every key. xUnit builds a new
 * instance for each test, so the constructor runs before every test and each one starts with no
 * stored keys. The tests then add keys and check what the store, LicenseHandler and
 * ConnectionManager report.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PowerTools;
using PowerTools.Providers;
using WirelessUSB;
using WirelessUSB.Enums;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One class, so that its tests, which share the known-licence file, run one at a time.
    /// </summary>
    public class PowerToolsTests
    {
        public PowerToolsTests()
        {
            // Deleting the whole file means the first AddLicense in each test starts from nothing;
            // without it, keys left by an earlier test would change the counts asserted below.
            if (File.Exists(Licenses.GetLicenseFileName()))
                File.Delete(Licenses.GetLicenseFileName());
        }

        [Fact]
        public void AddLicense_StoresEachKeyOnceTrimmed()
        {
            Licenses.AddLicense(" KEY-1 ");
            Licenses.AddLicense("KEY-2");
            // Once trimmed, this duplicate matches the first key, so the stored list keeps two
            // entries in the order they were added.
            Licenses.AddLicense("KEY-1");

            Assert.Equal(new[] { "KEY-1", "KEY-2" }, Licenses.GetLicensesFromDisk());
        }

        [Fact]
        public void GetLicenseDetails_RefusedByServer_ListsKeysAsNotValid()
        {
            Licenses.AddLicense("KEY-1");
            Licenses.AddLicense("KEY-2");

            var details = Licenses.GetLicenseDetails();

            Assert.Equal(2, details.Count);
            Assert.All(details, d => Assert.False(d.Valid));
        }

        [Fact]
        public void GetValidLicense_FindsNone()
        {
            // With no stored key, both the key and the message come back empty. Once a key exists
            // but is refused, the key stays empty and only the message changes.
            Assert.Equal(string.Empty, new LicenseHandler().GetValidLicense(out var noKeyMessage));
            Assert.Equal(string.Empty, noKeyMessage);

            Licenses.AddLicense("KEY-1");
            Assert.Equal(string.Empty, new LicenseHandler().GetValidLicense(out var refusedMessage));
            Assert.Equal("License is not valid", refusedMessage);
        }

        [Fact]
        public void ParseVersion_UnreadableNumber_IsZero()
        {
            // A path whose last part holds no version number parses to 0.0 rather than throwing.
            Assert.Equal(new System.Version(0, 0), VersionChecker.ParseVersion(@"C:\updates\latest"));
        }

        [Fact]
        public async Task BluetoothPage_LicenceRefused_StaysLicenseRequired()
        {
            Licenses.AddLicense("KEY-1");
            // The test relies on state=4 leading CheckPort to mark the row LicenseRequired, as
            // asserted below.
            var port = Beltpack.Attach(31, Beltpack.Bluetooth.Replace("state=2", "state=4"));
            var manager = new ConnectionManager(new LicenseHandler());
            var traces = new List<string>();
            manager.UpdatedTrace += (s, t) => traces.Add(t.Trace);
            manager.CheckPort(port);

            var row = Assert.Single(manager.ConnectedBeltpacks);
            Assert.Equal(NextStep.LicenseRequired, row.NextStep);
            // Running the upgrade with the refused key leaves the row at LicenseRequired and sends
            // the refusal text out as a trace.
            await manager.PerformUpgrade(row.NextStep, row.BPSerialPort, row.ProcessCommunication);

            Assert.Equal(NextStep.LicenseRequired, Assert.Single(manager.ConnectedBeltpacks).NextStep);
            Assert.Contains("License is not valid", traces);
        }
    }
}
