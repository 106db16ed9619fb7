/*
 * Runs an external beltpack tool once per command against a COM port, reads its standard output
 * line by line, and turns that text into trace events, progress events and a string result.
 * SendCommand picks a command-line flag for the CSRCommand, starts the tool from the Beltpack
 * Tools folder, and loops until a completion marker for that command appears; the public wrappers
 * only choose the command. The output and ProcessComplete fields are shared between SendCommand
 * and the output handler and are reset at the start of each call, so calls on one instance must
 * not overlap. The Extract helpers pull the value the caller wants out of the collected text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using WirelessUSB.Enums;
using WirelessUSB.Providers;

namespace WirelessUSB
{
    public class ProcessCommunication
    {
        /// <summary>
        /// Accumulated tool output for the current SendCommand call; the extract helpers search it
        /// once the read loop ends.
        /// </summary>
        private string output = string.Empty;
        /// <summary>
        /// Last parsed progress value; -1 means no readable percentage was found.
        /// </summary>
        private int percentage = -1;
        /// <summary>
        /// Ends SendCommand's read loop once a completion or timeout marker has been seen.
        /// </summary>
        private bool ProcessComplete;

        public event EventHandler<TraceInformation> UpdatedTrace;

        /// <summary>
        /// Cleans the trace text in place before raising UpdatedTrace. The non-greedy pattern
        /// removes each tag on its own, so "&lt;b&gt;OK&lt;/b&gt;" followed by a carriage return
        /// becomes "OK", and tabs and line breaks are then dropped so the trace stays on one line.
        /// </summary>
        public virtual void OnUpdatedTrace(TraceInformation newTrace)
        {
            // Strip any html tags
            newTrace.Trace = Regex.Replace(newTrace.Trace, "<.*?>", string.Empty);
            newTrace.Trace = Regex.Replace(newTrace.Trace, @"\t|\n|\r", "");

            UpdatedTrace?.Invoke(this, newTrace);
        }

        public event EventHandler<ProgressInformation> UpdatedProgress;

        public virtual void OnUpdatedProgress(ProgressInformation newProgress)
        {
            UpdatedProgress?.Invoke(this, newProgress);
        }

        public string GetBPVersion(USBConnectedDevice comPort)
        {
            return SendCommand(CSRCommand.GetVersion, comPort);
        }

        /// <summary>
        /// Returns the decimal ID string produced by ExtractID, typed as object.
        /// </summary>
        internal object GetBeltpackID(USBConnectedDevice comPort)
        {
            return SendCommand(CSRCommand.GetRfID, comPort);
        }

        public string GetCSRVersion(USBConnectedDevice comPort)
        {
            return SendCommand(CSRCommand.GetCSR, comPort);
        }

        public string UpdateCSRChip(USBConnectedDevice comPort)
        {
            return SendCommand(CSRCommand.ChipFirmware, comPort);
        }

        public string EnableCSRChip(USBConnectedDevice comPort)
        {
            return SendCommand(CSRCommand.BTEnable, comPort);
        }

        /// <summary>
        /// Blocks until the tool reports completion for this command. Returns a parsed value for
        /// GetVersion, GetCSR and GetRfID, and the raw collected output for every other command.
        /// </summary>
        public string SendCommand(CSRCommand command, USBConnectedDevice comPort)
        {
            var argument = string.Empty;

            // A command with no case here leaves the argument empty, so the tool runs with only
            // the port options.
            switch (command)
            {
                case CSRCommand.GetRfID:
                    argument = "-I";
                    break;
                case CSRCommand.GetVersion:
                    argument = "-v";
                    break;
                case CSRCommand.GetCSR:
                    argument = "-u";
                    break;
                case CSRCommand.MainFirmware:
                    argument = "-S";
                    break;
                case CSRCommand.ChipFirmware:
                    argument = "-U";
                    break;
                case CSRCommand.BTEnable:
                    argument = "-B";
                    break;
                case CSRCommand.BTDisable:
                    argument = "-b";
                    break;
                case CSRCommand.CombinedFirmware:
                    argument = "-A";
                    break;
            }

            // Both fields are reset so that markers and text from an earlier call cannot end or
            // pollute this one.
            ProcessComplete = false;
            output = string.Empty;

            using var process = new Process();
            process.EnableRaisingEvents = true;
            process.StartInfo.CreateNoWindow = true;

            process.StartInfo.WorkingDirectory = GetDirectories.BeltpackTools();
            process.StartInfo.FileName = Path.Combine(process.StartInfo.WorkingDirectory, "x64_1_17_0_0.exe");

            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // The port number is written as a COMn name, and the chosen command flag comes last.
            process.StartInfo.Arguments = $"-p TOOL_PASSWORD_PLACEHOLDER -c COM{comPort.PortNumber} {argument}";
            process.StartInfo.UseShellExecute = false;
            // Input is redirected because the loop writes a "." line to the tool on every pass.
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;

            try
            {
                // This handler appends received data to the same output field, without line
                // breaks.
                process.OutputDataReceived += CommandLine_OutputDataReceived;
                process.Start();

                // Counts "Stop completed" lines; most commands finish on the first one.
                var stopCompletedCount = 0;

                while (!ProcessComplete)
                {
                    // A "." is written on each pass before ReadLine, which blocks until the tool
                    // prints a line.
                    process.StandardInput.WriteLine(".");
                    var outputLine = process.StandardOutput.ReadLine();
                    // Null or empty lines are skipped and do not end the loop.
                    if (!string.IsNullOrEmpty(outputLine))
                    {
                        output += outputLine + Environment.NewLine;
                        Console.WriteLine(outputLine);

                        OnUpdatedTrace(new TraceInformation(outputLine, comPort));

                        if (outputLine.Contains("Stop completed"))
                        {
                            stopCompletedCount++;
                        }

                        // This timeout message ends the loop for every command, and the partial
                        // output is still parsed after the loop.
                        if (outputLine.Contains("Timeout waiting for communication to establish"))
                        {
                            ProcessComplete = true;
                        }

                        // The firmware, chip and Bluetooth-enable commands end on the first "Stop
                        // completed" and add a "Finished Operation" trace. GetRfID ends as soon as
                        // a line holding "IPEI:" appears. All other commands end on the first
                        // "Stop completed" without the extra trace.
                        switch (command)
                        {
                            case CSRCommand.ChipFirmware:
                            case CSRCommand.BTEnable:
                            case CSRCommand.MainFirmware:
                                if (stopCompletedCount == 1)
                                {
                                    ProcessComplete = true;
                                    OnUpdatedTrace(new TraceInformation("Finished Operation", comPort));
                                }

                                break;
                            case CSRCommand.GetRfID:
                                if (outputLine.Contains("IPEI:"))
                                {
                                    ProcessComplete = true;
                                }

                                break;
                            default:
                                if (stopCompletedCount == 1)
                                {
                                    ProcessComplete = true;
                                }

                                break;

                        }

                        // Progress lines are parsed on every pass; a line with no readable
                        // percentage is still reported, with -1.
                        if (outputLine.Contains("EvtProgress"))
                        {
                            percentage = ExtractProgressPercentage(outputLine);
                            Console.WriteLine($"Percentage: {percentage}%");
                            OnUpdatedProgress(new ProgressInformation(percentage, comPort));
                        }

                        if (command == CSRCommand.ChipFirmware && outputLine.Contains("CSR: ApiCsrStatusInd") && outputLine.Contains("Done"))
                        {
                            Console.Write("Successfully programmed BT chip");
                        }

                    }

                    Thread.Sleep(100);
                }

                process.WaitForExit();

                while (!ProcessComplete)
                {
                    Thread.Sleep(1000);

                    if (process.HasExited)
                    {
                        ProcessComplete = true;
                    }
                }
            }
            catch (Exception)
            {
                //something failed
            }

            // Any exception from starting or talking to the tool is swallowed above. Extraction
            // therefore still runs on whatever output was gathered, which may be empty and then
            // gives the "not found" text.
            switch (command)
            {
                case CSRCommand.GetVersion:
                    return ExtractFirmwareVersion(output);
                case CSRCommand.GetCSR:
                    return ExtractApiCsrInfoInd(output);
            }

            if (command == CSRCommand.GetRfID)
            {
                return ExtractID(output);
            }

            return output;
        }

        private void CommandLine_Exited(object sender, EventArgs e)
        {
        }

        private void CommandLine_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Console.WriteLine(e.Data);
            }
        }

        private void CommandLine_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                output += e.Data;
                Console.WriteLine(e.Data);
            }
        }

        /// <summary>
        /// Takes the hex digits after "IPEI:". With more than four digits, only the last four are
        /// parsed as hex and returned in decimal: "IPEI: 0012345ABC" keeps "5ABC", giving "23228".
        /// Four digits or fewer come back as the raw hex text.
        /// </summary>
        private string ExtractID(string output)
        {
            var numberRegex = @"IPEI:\s*([0-9A-Fa-f]+)";
            var numberMatch = Regex.Match(output, numberRegex);
            if (numberMatch.Success)
            {
                //trim the 0x values from the front of the string
                var idToParse = numberMatch.Groups[1].Value;
                if (idToParse.Length > 4)
                {
                    idToParse = idToParse.Substring(idToParse.Length - 4, 4);
                    if (int.TryParse(idToParse, System.Globalization.NumberStyles.HexNumber, null, out var id))
                    {
                        return id.ToString();
                    }
                }
                return numberMatch.Groups[1].Value;
            }

            return "IPEI number not found";
        }

        /// <summary>
        /// Returns the text after "Firmware" and keeps the whitespace the pattern matched, so
        /// "Firmware 1.23" yields " 1.23". Only the first major.minor pair in the output is used.
        /// </summary>
        private string ExtractFirmwareVersion(string output)
        {
            var firmwareRegex = @"Firmware\s(\d+\.\d+)";
            var firmwareMatch = Regex.Match(output, firmwareRegex);
            if (firmwareMatch.Success)
            {
                return firmwareMatch.Value.Replace("Firmware", "");
            }

            return "Firmware version not found";
        }

        /// <summary>
        /// Returns the whole first matching ApiCsrInfoInd segment, from the name through the state
        /// field, or a fixed not-found message.
        /// </summary>
        private string ExtractApiCsrInfoInd(string output)
        {
            var regex = @"ApiCsrInfoInd\s+version=\d+\.\d+\.\d+\.\d+\s+\(0x[0-9a-fA-F]+\)\s+enable=\d+\s+power=\d+\s+state=\d+";
            var match = Regex.Match(output, regex);
            if (match.Success)
            {
                return match.Value;
            }

            return "ApiCsrInfoInd information not found";
        }

        /// <summary>
        /// The lazy prefix lets the first digits directly followed by "%" win, so "EvtProgress 5 of
        /// 10 42%" gives 42. Returns -1 when no such number exists or when it does not fit in an
        /// int.
        /// </summary>
        private int ExtractProgressPercentage(string output)
        {
            var regex = @"EvtProgress.*?(\d+)%";
            var match = Regex.Match(output, regex);
            if (match.Success)
            {
                if (int.TryParse(match.Groups[1].Value, out int percentage))
                {
                    return percentage;
                }
                return -1;
            }

            return -1;
        }
    }
}
