using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WirelessUSB.Enums;
using WirelessUSB.Processors;
using WirelessUSB.Providers;

namespace WirelessUSB
{
    /// <summary>
    /// Finds the attached beltpacks and takes each through its next upgrade step.
    /// </summary>
    public class ConnectionManager
    {
        private readonly ILicenseHandler licenseHandler;
        /// <summary>
        /// The context of the creating thread, through which the collection is changed, so that a
        /// page bound to it sees the changes on its own thread.
        /// </summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private string licenseID;
        private volatile bool stopped;

        public ConnectionManager(ILicenseHandler licenseHandler)
        {
            this.licenseHandler = licenseHandler;
        }

        public ObservableCollection<ConnectedBeltpack> ConnectedBeltpacks { get; } = new ObservableCollection<ConnectedBeltpack>();

        /// <summary>
        /// Packs (the MD5 of a beltpack's ID) licensed for the Bluetooth upgrade, and those
        /// upgraded; both are kept in the licence's metadata.
        /// </summary>
        internal List<string> Pending { get; } = new List<string>();
        internal List<string> Completed { get; } = new List<string>();

        public event EventHandler<TraceInformation> UpdatedTrace;

        /// <summary>
        /// Tags and line breaks are removed, as ProcessCommunication does, before the trace is
        /// raised.
        /// </summary>
        public virtual void OnUpdatedTrace(TraceInformation newTrace)
        {
            newTrace.Trace = Regex.Replace(newTrace.Trace, "<.*?>", string.Empty);
            newTrace.Trace = Regex.Replace(newTrace.Trace, @"\t|\n|\r", "");

            UpdatedTrace?.Invoke(this, newTrace);
        }

        /// <summary>
        /// Watches the serial ports in the background: a new COM port is checked once, and the row
        /// of a port that has gone is removed, until Stop is called.
        /// </summary>
        public void RunAutomatically()
        {
            Task.Run(() =>
            {
                var seen = new List<string>();
                while (!stopped)
                {
                    var ports = SerialPort.GetPortNames().Where(p => Regex.IsMatch(p, @"^COM\d+$")).ToList();
                    foreach (var gone in seen.Except(ports).ToList())
                    {
                        seen.Remove(gone);
                        Change(() => ConnectedBeltpacks.Remove(FindRow(int.Parse(gone.Substring(3)))));
                    }
                    foreach (var port in ports.Except(seen).ToList())
                    {
                        seen.Add(port);
                        CheckPort(new USBConnectedDevice(int.Parse(port.Substring(3))));
                    }
                    Thread.Sleep(2000);
                }
            });
        }

        public void Stop()
        {
            stopped = true;
        }

        /// <summary>
        /// Asks the beltpack on the port for its firmware, its Bluetooth chip and its ID, and adds
        /// or replaces the port's row with the step it needs next.
        /// </summary>
        internal void CheckPort(USBConnectedDevice port)
        {
            var beltpack = new ConnectedBeltpack(port);
            beltpack.ProcessCommunication.UpdatedTrace += (sender, trace) => OnUpdatedTrace(trace);

            if (!Version.TryParse(beltpack.ProcessCommunication.GetBPVersion(port), out var firmware))
            {
                OnUpdatedTrace(new TraceInformation($"No beltpack found on {port}", port));
                return;
            }

            var csr = beltpack.ProcessCommunication.GetCSRVersion(port);
            beltpack.ID = beltpack.ProcessCommunication.GetBeltpackID(port).ToString();
            beltpack.NextStep = GetNextStep(firmware, csr, GetPack(beltpack.ID));

            Change(() =>
            {
                var row = FindRow(port.PortNumber);
                if (row == null)
                    ConnectedBeltpacks.Add(beltpack);
                else
                    ConnectedBeltpacks[ConnectedBeltpacks.IndexOf(row)] = beltpack;
            });
        }

        private NextStep GetNextStep(Version firmware, string csr, string pack)
        {
            if (firmware < GetVersions.GetVersion())
                return NextStep.FWUpgradeRequired;

            var csrInfo = Regex.Match(csr, @"ApiCsrInfoInd.*enable=(\d+).*state=(\d+)");
            if (!csrInfo.Success)
                return NextStep.AddAdditionalDataToFirmware;

            switch ((CSRStates)int.Parse(csrInfo.Groups[2].Value))
            {
                case CSRStates.CSR_STATE_UPGRADE_PENDING:
                    return Pending.Contains(pack) || Completed.Contains(pack) ? NextStep.BTUpgradeRequired : NextStep.LicenseRequired;
                case CSRStates.CSR_STATE_REBOOT:
                    return NextStep.RebootRequired;
            }

            return csrInfo.Groups[1].Value == "0" ? NextStep.BTEnableRequired : NextStep.NoneRequired;
        }

        private static string GetPack(object beltpackID)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(beltpackID.ToString())));
        }

        /// <summary>
        /// Runs the step in the background, then checks the port again so that its row shows what
        /// comes next.
        /// </summary>
        public Task PerformUpgrade(NextStep nextStep, USBConnectedDevice port, ProcessCommunication processCommunication)
        {
            return Task.Run(() =>
            {
                try
                {
                    switch (nextStep)
                    {
                        case NextStep.FWUpgradeRequired:
                            var version = GetVersions.GetVersion();
                            var image = Path.Combine(GetDirectories.BeltpackTools(), "FSII_BP_1_9_Release_" + version.ToString().Replace(".", "_") + ".fws");
                            using (var connection = new USBConnection(this, port))
                            {
                                var updated = connection.UpdateFirmware(image, port);
                                OnUpdatedTrace(new TraceInformation(updated ? $"Firmware updated to {version}" : "Firmware was not updated", port));
                            }
                            break;
                        case NextStep.AddAdditionalDataToFirmware:
                            processCommunication.SendCommand(CSRCommand.CombinedFirmware, port);
                            break;
                        case NextStep.LicenseRequired:
                            var license = licenseHandler.GetValidLicense(out var message, Pending, Completed);
                            OnUpdatedTrace(new TraceInformation(message, port));
                            if (!string.IsNullOrEmpty(license))
                            {
                                licenseHandler.IncrementLicenseUse(license);
                                Pending.Add(GetPack(processCommunication.GetBeltpackID(port)));
                                licenseHandler.UpdateMetadata(license, Pending, Completed);
                                licenseID = license;
                            }
                            break;
                        case NextStep.BTUpgradeRequired:
                            var output = processCommunication.UpdateCSRChip(port);
                            if (output.Contains("CSR: ApiCsrStatusInd") && output.Contains("Done"))
                            {
                                var pack = GetPack(processCommunication.GetBeltpackID(port));
                                Pending.Remove(pack);
                                Completed.Add(pack);
                                if (licenseID != null)
                                    licenseHandler.UpdateMetadata(licenseID, Pending, Completed);
                            }
                            break;
                        case NextStep.BTEnableRequired:
                            processCommunication.EnableCSRChip(port);
                            break;
                        case NextStep.RebootRequired:
                            OnUpdatedTrace(new TraceInformation($"Please restart the beltpack on {port}", port));
                            break;
                    }
                }
                catch (Exception e) when (e is WirelessException || e is HttpRequestException)
                {
                    OnUpdatedTrace(new TraceInformation(e.Message, port));
                }

                CheckPort(port);
            });
        }

        /// <summary>
        /// Changes the collection on the creating thread's context, or directly when it had none.
        /// </summary>
        private void Change(Action change)
        {
            if (context == null)
                change();
            else
                context.Send(_ => change(), null);
        }

        private ConnectedBeltpack FindRow(int portNumber)
        {
            return ConnectedBeltpacks.FirstOrDefault(b => b.BPSerialPort.PortNumber == portNumber);
        }
    }
}
