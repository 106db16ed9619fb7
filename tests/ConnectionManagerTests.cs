/*
 * Tests ConnectionManager against simulated beltpacks. Each test writes a COM port's state file
 * through Beltpack.Attach, then calls CheckPort, which reads the beltpack and adds or replaces
 * that port's row. The test then checks the row's NextStep, or the traces the manager raised. The
 * licence handler finds no licence, so the Bluetooth upgrade is reached by putting the pack's hash
 * into Pending directly. The tests use ports 21 to 29, and no two tests share a port or its state
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WirelessUSB;
using WirelessUSB.Enums;
using WirelessUSB.Processors;
using Xunit;

namespace Tests
{
    public class ConnectionManagerTests
    {
        /// <summary>
        /// Finds no licence, as a machine without a valid key does.
        /// </summary>
        private class NoLicense : ILicenseHandler
        {
            /// <summary>
            /// The empty string makes PerformUpgrade skip the licence branch, so no pack is added
            /// and licenseID stays null.
            /// </summary>
            public string GetValidLicense(out string errorMessage, List<string> pendingPacks, List<string> completedPacks)
            {
                errorMessage = "No licence";
                return string.Empty;
            }

            public string IncrementLicenseUse(string licenseKey) => throw new InvalidOperationException();
            /// <summary>
            /// Both members throw, so any call to them fails the test; the licence step and the
            /// Bluetooth step must therefore never reach them with this handler.
            /// </summary>
            public string UpdateMetadata(string licenseKey, List<string> Pending, List<string> Completed) => throw new InvalidOperationException();
        }

        private static ConnectedBeltpack Row(ConnectionManager manager, int port)
        {
            // Assert.Single fails when the port has no row or has several, so it also checks that
            // CheckPort replaces a row instead of adding a second one.
            return Assert.Single(manager.ConnectedBeltpacks, b => b.BPSerialPort.PortNumber == port);
        }

        [Fact]
        public void CheckPort_FindsNextStep()
        {
            var manager = new ConnectionManager(new NoLicense());
            var traces = new List<string>();
            manager.UpdatedTrace += (s, t) => traces.Add(t.Trace);
            // Each case starts from the Bluetooth state (firmware 2.10, enable 0, state 2) and
            // changes one value; port 25, left unchanged, expects BTEnableRequired because state 2
            // is neither pending nor reboot and enable is 0.
            var situations = new Dictionary<int, (string, NextStep)>
            {
                [21] = (Beltpack.Bluetooth.Replace("firmware=2.10", "firmware=2.9"), NextStep.FWUpgradeRequired),
                [22] = (Beltpack.Bluetooth.Replace("csr=1.0.0.1", ""), NextStep.AddAdditionalDataToFirmware),
                [23] = (Beltpack.Bluetooth.Replace("state=2", "state=4"), NextStep.LicenseRequired),
                [24] = (Beltpack.Bluetooth.Replace("state=2", "state=6"), NextStep.RebootRequired),
                [25] = (Beltpack.Bluetooth, NextStep.BTEnableRequired),
                [26] = (Beltpack.Bluetooth.Replace("enable=0", "enable=1"), NextStep.NoneRequired),
            };

            foreach (var (port, (state, _)) in situations)
                manager.CheckPort(Beltpack.Attach(port, state));
            // Port 27 has no state file, so no firmware version parses and CheckPort adds no row
            // and only raises a trace.
            manager.CheckPort(Beltpack.Missing(27));

            foreach (var (port, (_, step)) in situations)
                Assert.Equal(step, Row(manager, port).NextStep);
            Assert.DoesNotContain(manager.ConnectedBeltpacks, b => b.BPSerialPort.PortNumber == 27);
            Assert.Contains("No beltpack found on COM27", traces);
        }

        [Fact]
        public void PerformUpgrade_TakesBeltpackThroughItsSteps()
        {
            var port = Beltpack.Attach(28, Beltpack.Bluetooth.Replace("firmware=2.10", "firmware=2.9").Replace("csr=1.0.0.1", ""));
            var manager = new ConnectionManager(new NoLicense());
            manager.CheckPort(port);

            // The row is looked up again after the wait, because CheckPort puts a new
            // ConnectedBeltpack object in its place.
            NextStep Perform()
            {
                var row = Row(manager, 28);
                manager.PerformUpgrade(row.NextStep, row.BPSerialPort, row.ProcessCommunication).Wait();
                return Row(manager, 28).NextStep;
            }

            Assert.Equal(NextStep.FWUpgradeRequired, Row(manager, 28).NextStep);
            Assert.Equal(NextStep.AddAdditionalDataToFirmware, Perform());
            Assert.Equal(NextStep.LicenseRequired, Perform());

            // The hash is built as GetPack builds it, so adding it to Pending makes the next
            // CheckPort choose BTUpgradeRequired instead of LicenseRequired.
            var pack = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Row(manager, 28).ID)));
            manager.Pending.Add(pack);
            manager.CheckPort(port);
            Assert.Equal(NextStep.BTUpgradeRequired, Row(manager, 28).NextStep);
            // A successful Bluetooth update moves the pack from Pending to Completed; licenseID is
            // still null, so the throwing UpdateMetadata is not called.
            Assert.Equal(NextStep.RebootRequired, Perform());
            Assert.Empty(manager.Pending);
            Assert.Equal(new[] { pack }, manager.Completed);

            // Rewriting state 6 to state 2 in the file takes the place of the restart that the
            // reboot step asks for.
            File.WriteAllText(Beltpack.StateFile(28), File.ReadAllText(Beltpack.StateFile(28)).Replace("state=6", "state=2"));
            manager.CheckPort(port);
            Assert.Equal(NextStep.BTEnableRequired, Row(manager, 28).NextStep);
            Assert.Equal(NextStep.NoneRequired, Perform());
        }

        [Fact]
        public void Traces_ReachManagerWithoutTags()
        {
            var manager = new ConnectionManager(new NoLicense());
            var traces = new List<string>();
            manager.UpdatedTrace += (s, t) => traces.Add(t.Trace);

            manager.CheckPort(Beltpack.Attach(29, Beltpack.Bluetooth));

            Assert.Contains("Firmware 2.10", traces);
            Assert.Contains("Stop completed", traces);
            // No trace may keep a tag, because OnUpdatedTrace removes anything in angle brackets
            // before raising it.
            Assert.All(traces, t => Assert.DoesNotContain("<", t));
        }
    }
}
