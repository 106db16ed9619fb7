/*
 * Checks the two ways these tests talk to a beltpack over a port. ProcessCommunication reads
 * firmware, CSR and ID text and reports through trace and progress events. USBConnection reads the
 * numeric ID and link date, writes the system ID and updates firmware. Each test uses its own port
 * number, so classes that xUnit runs in parallel do not share a beltpack.
 */
using System.Collections.Generic;
using System.IO;
using WirelessUSB;
using WirelessUSB.Providers;
using Xunit;

namespace Tests
{
    public class ProgrammerTests
    {
        [Fact]
        public void Programmer_ReadsBeltpack()
        {
            // Replacing firmware=2.10 with firmware=2.9 gives an older version to read back.
            var port = Beltpack.Attach(11, Beltpack.Bluetooth.Replace("firmware=2.10", "firmware=2.9"));
            var programmer = new ProcessCommunication();
            var traces = new List<string>();
            programmer.UpdatedTrace += (s, t) => traces.Add(t.Trace);

            // The version text keeps its leading space, so a caller comparing versions has to trim
            // it.
            Assert.Equal(" 2.9", programmer.GetBPVersion(port));
            Assert.Equal("ApiCsrInfoInd version=1.0.0.1 (0x01000001) enable=0 power=1 state=2", programmer.GetCSRVersion(port));
            Assert.Equal("13553", programmer.GetBeltpackID(port));
            Assert.Contains("Stop completed", traces);
            Assert.All(traces, t => Assert.DoesNotContain("<", t));
        }

        [Fact]
        public void Programmer_WithoutBeltpack_FindsNothing()
        {
            var port = Beltpack.Missing(12);
            var programmer = new ProcessCommunication();

            // A missing beltpack yields fixed "not found" texts instead of exceptions.
            Assert.Equal("Firmware version not found", programmer.GetBPVersion(port));
            Assert.Equal("ApiCsrInfoInd information not found", programmer.GetCSRVersion(port));
            Assert.Equal("IPEI number not found", programmer.GetBeltpackID(port));
        }

        [Fact]
        public void Programmer_ChangesBeltpack()
        {
            var port = Beltpack.Attach(13, Beltpack.Bluetooth);
            var programmer = new ProcessCommunication();
            var progress = new List<double>();
            programmer.UpdatedProgress += (s, p) => progress.Add(p.Progress);

            // Enabling the chip changes enable=0 to enable=1 in the CSR info line read back
            // afterwards.
            programmer.EnableCSRChip(port);
            Assert.Contains("enable=1", programmer.GetCSRVersion(port));

            programmer.UpdateCSRChip(port);
            // The update reports progress in four equal steps, in order, ending at 100, and leaves
            // state=6 in the info line.
            Assert.Equal(new double[] { 25, 50, 75, 100 }, progress);
            Assert.Contains("state=6", programmer.GetCSRVersion(port));
        }
    }

    public class USBConnectionTests
    {
        [Fact]
        public void ComLink_ReadsAndWritesBeltpack()
        {
            var port = Beltpack.Attach(14, Beltpack.Bluetooth);
            var connection = new USBConnection(new ConnectionManager(null), port);

            // 0x0B34F1 is 734449. Its low 16 bits, 0x34F1, are 13553, the text ID read in
            // Programmer_ReadsBeltpack from the same Bluetooth template.
            Assert.Equal(0x0B34F1, connection.GetBeltpackID(port));
            Assert.Equal(new byte[] { 23, 5, 17, 10, 30 }, connection.GetBeltpackLinkDate(port));

            // A three-character system ID is written into the state file's subscription line,
            // while the four-character one below is rejected with WirelessException.
            connection.SetSystemID("ABC", "Stage", port);
            Assert.Contains("subscription=127B9ABC00", File.ReadAllLines(Beltpack.StateFile(14)));
            Assert.Throws<WirelessException>(() => connection.SetSystemID("ABCD", "Stage", port));
        }

        [Fact]
        public void ComLink_WithoutBeltpack_GivesNoID()
        {
            var port = Beltpack.Missing(15);

            // Where ProcessCommunication returns text, the numeric read signals a missing beltpack
            // with -1.
            Assert.Equal(-1, new USBConnection(new ConnectionManager(null), port).GetBeltpackID(port));
        }

        [Fact]
        public void ComLink_UpdatesFirmwareOnce()
        {
            var port = Beltpack.Attach(16, Beltpack.Bluetooth.Replace("firmware=2.10", "firmware=2.9"));
            var connection = new USBConnection(new ConnectionManager(null), port);
            var image = Path.Combine(GetDirectories.BeltpackTools(), "FSII_BP_1_9_Release_2_10.fws");

            // The first update from 2.9 to the 2.10 image succeeds. A second run with the same
            // image returns false, as does an image path that does not exist.
            Assert.True(connection.UpdateFirmware(image, port));
            Assert.Equal(" 2.10", new ProcessCommunication().GetBPVersion(port));
            Assert.False(connection.UpdateFirmware(image, port));
            Assert.False(connection.UpdateFirmware(image + ".missing", port));
        }

        [Fact]
        public void GetVersion_GivesNewestImage_SkippingUnreadableNames()
        {
            // A name whose version part is just 3 is added. GetVersion must pass over it and still
            // return 2.10, and the finally block removes the file so later tests listing the
            // folder do not see it.
            var unreadable = Path.Combine(GetDirectories.BeltpackTools(), "FSII_BP_1_9_Release_3.fws");
            File.WriteAllText(unreadable, "");
            try
            {
                Assert.Equal(new System.Version(2, 10), GetVersions.GetVersion());
            }
            finally
            {
                File.Delete(unreadable);
            }
        }
    }
}
