/*
 * Drives a beltpack over a COM port through a GfAngelCom interop object whose callbacks report
 * state asynchronously. The callbacks write _isConnected and _wirelessUpdateStatus, and the
 * blocking public methods poll those fields with sleeps instead of waiting on a signal. Each
 * public operation follows the same order: ConnectToBeltpack, one interop call or update cycle,
 * then Disconnect, so no connection is kept between calls. Trace text is forwarded to the
 * ConnectionManager, and update progress is raised through the Progress event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using GfAngelLib;
using WirelessUSB.Enums;

namespace WirelessUSB
{
    public partial class USBConnection : IDisposable
    {
        public delegate void UpdateProgressDelegate(object sender, UpdateProgressEventArgs e);

        /// <summary>
        /// Written here only by the state notification callback; ConnectToBeltpack and
        /// UpdateFirmware poll it.
        /// </summary>
        private bool _isConnected;
        private GfAngelCom _comInteropObject;
        /// <summary>
        /// Written by the status and progress callbacks, by UpdateFirmware and by AbortUpdate.
        /// UpdateFirmware's wait loop ends once the value leaves Unknown and Updating.
        /// </summary>
        private WirelessUpdateStatus _wirelessUpdateStatus = WirelessUpdateStatus.Unknown;
        /// <summary>
        /// Passed with each progress event as the total device count.
        /// </summary>
        private int _wirelessUpdateTotalDeviceCount = 0;
        private int _wirelessUpdateCurrentDevice = 0;
        private ConnectionManager connectionManager;
        private USBConnectedDevice comPort;

        public USBConnection(ConnectionManager connectionManager, USBConnectedDevice comPort)
        {
            this.connectionManager = connectionManager;
            this.comPort = comPort;
        }

        /// <summary>
        /// Device 2 with status GAFSDS_UP_TO_DATE, for example, is traced as "2 is
        /// GAFSDS_UP_TO_DATE".
        /// </summary>
        private void _comInteropObject_GfaFwsEvtStatusTrace(uint DeviceNr, GfAngelFwsDeviceStatusType Status)
        {
            this.connectionManager.OnUpdatedTrace(new TraceInformation($"{DeviceNr} is {Status}", this.comPort));
        }

        private void _comInteropObject_GfaTrace(string TraceStr)
        {
            connectionManager.OnUpdatedTrace(new TraceInformation(TraceStr, comPort));

            // For subscription data confirmations, the hex bytes sit in the middle of three
            // "/"-separated parts, between ">" and "<". A middle part of "x> 41 42 <" yields "41
            // 42" and then "AB". If "<" is missing or comes before ">", Substring throws.
            if (TraceStr.Contains("API_PP_MAC_GET_SUBSCRIPTION_DATA_CFM"))
            {
                var ascii = string.Empty;

                var split = TraceStr.Split(new[] { '/' });
                if (split.Length == 3)
                {
                    var bytes = split[1];

                    int startIndex = bytes.IndexOf(">") + 1;
                    int endIndex = bytes.IndexOf("<");
                    var hexValues = bytes.Substring(startIndex, endIndex - startIndex).Trim();

                    ascii = ConvertHexStringToAscii(hexValues);
                }
            }
        }

        /// <summary>
        /// Expects single-space-separated hex byte tokens: "48 69" gives "Hi". An empty token from
        /// doubled or edge spaces makes Convert.ToByte throw, and bytes above 0x7F decode as "?".
        /// </summary>
        public static string ConvertHexStringToAscii(string hexString)
        {
            string[] hexValues = hexString.Split(' ');
            byte[] byteValues = new byte[hexValues.Length];

            for (int i = 0; i < hexValues.Length; i++)
            {
                byteValues[i] = Convert.ToByte(hexValues[i], 16);
            }

            return Encoding.ASCII.GetString(byteValues);
        }

        private void _comInteropObject_GfaPpMacEvtId(byte Id0, byte Id1, byte Id2, byte Id3, byte Id4)
        {

        }

        private void _comInteropObject_GfaPpMacEvtSubDataChange()
        {

        }

        private void _comInteropObject_GfaFpGenEvtLinkdate(byte Year, byte Month, byte Day, byte Hour, byte Minute)
        {
        }

        private void _comInteropObject_GfaFpGenEvtFwVersion(string Version)
        {
        }

        private void _comInteropObject_GfaFpGenEvtResetInd(GfAngelStatusCodeType Status)
        {
        }

        /// <summary>
        /// DONE and FAILED end the update; every other progress type leaves the status unchanged.
        /// Progress is raised only while the status is Updating, so the final DONE or FAILED report
        /// itself is not forwarded.
        /// </summary>
        private void _comInteropObject_GfaFwsEvtProgress(uint deviceNr, GfAngelFwsDeviceProgressType progress, uint percentage)
        {
            switch (progress)
            {
                case GfAngelFwsDeviceProgressType.GAFSPS_DONE:
                    _wirelessUpdateStatus = WirelessUpdateStatus.Complete;
                    break;
                case GfAngelFwsDeviceProgressType.GAFSPS_FAILED:
                    _wirelessUpdateStatus = WirelessUpdateStatus.Failed;
                    break;
            }

            if (_wirelessUpdateStatus != WirelessUpdateStatus.Updating) return;
            OnProgress(new UpdateProgressEventArgs(percentage, _wirelessUpdateCurrentDevice, _wirelessUpdateTotalDeviceCount));
        }

        /// <summary>
        /// No-device fails only an update already under way. No-files-found fails it. Unknown
        /// resets it, which keeps the update wait loop running.
        /// </summary>
        private void _comInteropObject_GfaFwsEvtStatus(uint deviceNr, GfAngelFwsDeviceStatusType status)
        {
            switch (status)
            {
                case GfAngelFwsDeviceStatusType.GAFSDS_UNKNOWN:
                    _wirelessUpdateStatus = WirelessUpdateStatus.Unknown;
                    break;
                case GfAngelFwsDeviceStatusType.GAFSDS_NO_DEVICE:
                    if (_wirelessUpdateStatus == WirelessUpdateStatus.Updating)
                        _wirelessUpdateStatus = WirelessUpdateStatus.Failed;
                    break;
                case GfAngelFwsDeviceStatusType.GAFSDS_NO_FILES_FOUND:
                    _wirelessUpdateStatus = WirelessUpdateStatus.Failed;
                    break;
                // UpToDate ends UpdateFirmware's wait loop, but it is not counted as success.
                case GfAngelFwsDeviceStatusType.GAFSDS_UP_TO_DATE:
                    _wirelessUpdateStatus = WirelessUpdateStatus.UpToDate;
                    break;
                case GfAngelFwsDeviceStatusType.GAFSDS_NO_FILES_MATCHING:
                    _wirelessUpdateStatus = WirelessUpdateStatus.Failed;
                    break;
                // Pending and in-progress both map to Updating, which keeps the wait loop running
                // with no time limit.
                case GfAngelFwsDeviceStatusType.GAFSDS_UPDATE_PENDING:
                    _wirelessUpdateStatus = WirelessUpdateStatus.Updating;
                    break;
                case GfAngelFwsDeviceStatusType.GAFSDS_UPDATE_IN_PROGRESS:
                    _wirelessUpdateStatus = WirelessUpdateStatus.Updating;
                    break;
            }
        }

        /// <summary>
        /// Any state other than GAFS_RUNNING counts as disconnected; errorCode is not used.
        /// </summary>
        internal void _comInteropObject_GfaStateNotify(GfAngelStateType state, uint errorCode)
        {
            if (state == GfAngelStateType.GAFS_RUNNING)
            {
                _isConnected = true;
            }
            else
            {
                _isConnected = false;
            }
        }

        /// <summary>
        /// Gets the link date of the currently connected beltpack
        /// </summary>
        /// <param name="comPort"></param>
        /// <returns></returns>
        public byte[] GetBeltpackLinkDate(USBConnectedDevice comPort)
        {
            // An existing connection is dropped first so that the connect below starts fresh.
            if (_isConnected)
                Disconnect();

            if (ConnectToBeltpack(comPort))
            {
                object linkDate;

                _comInteropObject.GfaPpGeneralGetLinkdate(out linkDate);
                // Disconnect runs before the result is checked, so it also happens when the
                // exception below is thrown.
                Disconnect();
                if (linkDate is byte[] linkDateBytes)
                {
                    return linkDateBytes;
                }
                else
                {
                    throw new WirelessException("Unable to get Link Date");
                }
            }

            // Null means the beltpack did not connect.
            return null;
        }

        /// <summary>
        /// Gets the id of the currently connected beltpack
        /// </summary>
        /// <returns></returns>
        public long GetBeltpackID(USBConnectedDevice comPort)
        {
            try
            {
                long newId = 0;
                if (_isConnected)
                    Disconnect();

                if (ConnectToBeltpack(comPort))
                {
                    object id = null;

                    _comInteropObject.GfaPpMacGetId(out id);
                    if (id is byte[] idBytes)
                    {
                        if (idBytes.Length == 5)
                        {
                            // Keeps all of bytes 4 and 3 and only the low nibble of byte 2, least
                            // significant first, giving a 20-bit value. Bytes 2 to 4 of {.., ..,
                            // 0xAB, 0xCD, 0xEF} become 0x0BCDEF, which is 773615; bytes 0 and 1
                            // are ignored.
                            var littleEndianIdBytes = new List<byte> { idBytes[4], idBytes[3], (byte)(idBytes[2] & 0x0F), 0x00, 0x00, 0x00, 0x00, 0x00 };
                            newId = BitConverter.ToInt64(littleEndianIdBytes.ToArray(), 0);
                        }
                        else
                        {
                            // The catch below absorbs this, so a wrong length ends in -1 rather
                            // than an exception.
                            throw new WirelessException("Unexpected number of bytes in the beltpack ID");
                        }

                        Disconnect();

                        return newId;
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // Dispose runs on every path, including after a successful return of the ID.
                Dispose();
            }

            // Reached when the connect fails, when the ID is not a byte array, or when any
            // exception occurred.
            return -1L;
        }

        public void SetSystemID(string systemIdentifier, string systemName, USBConnectedDevice comPort)
        {
            // A null or empty identifier passes this check; the beltpack is then connected and
            // disconnected with nothing written.
            if (!string.IsNullOrEmpty(systemIdentifier) && systemIdentifier.Length != 3)
                throw new WirelessException("The wireless system identifier is an incorrect length. Please check the wireless system identifier in your configuration preferences.");

            if (ConnectToBeltpack(comPort))
            {
                try
                {
                    var subscriptionData = new List<byte>();
                    if (!string.IsNullOrEmpty(systemIdentifier) && systemIdentifier.Length == 3)
                    {
                        // we split out the passed system identifier into 2 bytes
                        // i.e 123 becomes 0x12 and 0x03

                        string firstByteString = systemIdentifier.Substring(0, 2);
                        // Each part is parsed as hex, so a character outside 0-9 and A-F throws a
                        // FormatException after the connection is made; the finally block still
                        // disconnects.
                        string secondByteString = systemIdentifier.Substring(2, 1);

                        // convert the hex string to byte
                        var firstByte = byte.Parse(firstByteString, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        var secondByte = byte.Parse(secondByteString, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

                        // set the other bytes which are not needed
                        var zeroByte = (byte)0;
                        var subscriptionId = (byte)18;
                        var fillerByte = (byte)123;

                        // format the custom system id from the 3 character code
                        // The upper 4 bits will always be '0x9', followed by the 12 bits of the system identifier

                        // For instance 123 will result in a custom system id: 0x9123

                        var firstCustomIdByte = (byte)(0x90 | (firstByte >> 4));
                        // The byte cast drops the high bits of firstByte << 4: 0x120 | 0x03 keeps
                        // only 0x23.
                        var secondCustomIdByte = (byte)((firstByte << 4) | secondByte);

                        // Five bytes are sent in this order: the fixed 18 and 123, the two custom
                        // ID bytes, then a zero.
                        subscriptionData.Add(subscriptionId);
                        subscriptionData.Add(fillerByte);

                        subscriptionData.Add(firstCustomIdByte);
                        subscriptionData.Add(secondCustomIdByte);
                        subscriptionData.Add(zeroByte);

                        var reserved = (byte)32;

                        _comInteropObject.GfaPpMacSetSubscriptionData(
                            subscriptionData.ToArray(),
                            reserved,
                            systemName);
                    }
                }
                finally
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Connect to the first connectable beltpack
        /// </summary>
        /// <returns></returns>
        public bool ConnectToBeltpack(USBConnectedDevice comPort)
        {
            // Whether Connect succeeded is known only once the state callback fires, hence the
            // polling below.
            Connect(comPort);

            try
            {
                // cause we're not synchronous on the callback we cant tell exactly when we finished
                for (int i = 0; i < 4; i++)
                {
                    // Polls at most four times at 500 ms, about two seconds in all, and stops
                    // sleeping as soon as the flag is set.
                    if (!IsConnected)
                        Thread.Sleep(500);
                }

                if (IsConnected)
                {
                    return true;
                }
            }
            catch (WirelessException)
            {
            }

            // On failure the interop object is released and then cleared, so a later Dispose
            // returns at once.
            Dispose();
            _comInteropObject = null;

            return false;
        }

        /// <summary>
        /// Drops everything up to the first ":", then removes "0x" markers and spaces and reads hex
        /// pairs: "ID: 0x12 0x34" gives {0x12, 0x34}. A trailing odd character is ignored, and only
        /// a lowercase "0x" is removed.
        /// </summary>
        private byte[] ConvertHexStringToByteArray(string hexString)
        {
            var bytes = new List<byte>();

            //if the string has a prefix, remove it
            var lengthIndex = hexString.IndexOf(":", 0);
            if (lengthIndex != -1)
            {
                hexString = hexString.Substring(lengthIndex + 1, hexString.Length - (lengthIndex + 1));
            }

            hexString = hexString.Replace("0x", "");
            hexString = hexString.Replace(" ", "");

            for (int i = 0; i + 2 <= hexString.Length; i += 2)
            {
                var convertedVal = byte.Parse(hexString.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                bytes.Add(convertedVal);
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits separated by spaces: {0x0A, 0xFF} gives
        /// "0x0A 0xFF" with the prefix and "0A FF" without it.
        /// </summary>
        private string ConvertByteArrayToString(byte[] bytes, bool prependWithHexIdentifier)
        {
            var hexString = string.Empty;

            foreach (var b in bytes)
            {
                if (prependWithHexIdentifier)
                {
                    hexString += "0x";
                }
                hexString += b.ToString("X2") + " ";
            }

            return hexString.Trim();
        }

        /// <summary>
        /// Update the firmware of the connected beltpack
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="comPort"></param>
        /// <returns>True, if the update was successful</returns>
        public bool UpdateFirmware(string filename, USBConnectedDevice comPort)
        {
            bool success = false;
            // A failed connect returns false without throwing.
            if (ConnectToBeltpack(comPort))
            {
                try
                {
                    // cause we're not synchronous on the callback we cant tell exactly when we finished
                    for (int i = 0; i < 4; i++)
                    {
                        if (!IsConnected)
                            Thread.Sleep(500);
                    }

                    //assume the worst
                    if (IsConnected == false)
                        throw new WirelessException("Unable to communicate with the wireless device.");

                    // Reset before enabling so that a status left over from an earlier update
                    // cannot end the wait at once.
                    _wirelessUpdateStatus = WirelessUpdateStatus.Unknown;
                    _comInteropObject.GfaFwsCmdAddPath(filename);
                    _comInteropObject.GfaFwsCmdEnable(1);

                    // Waits until a callback sets Complete, Failed or UpToDate, and fails when the
                    // status stays Unknown for 30 seconds. Only Complete counts as success.
                    var unanswered = 0;
                    while (_wirelessUpdateStatus == WirelessUpdateStatus.Unknown || _wirelessUpdateStatus == WirelessUpdateStatus.Updating)
                    {
                        Thread.Sleep(500);
                        // The counter advances only on polls spent in Unknown and is never reset,
                        // so the 60 polls add up across the whole wait. Updating has no limit and
                        // ends only through a callback or AbortUpdate.
                        if (_wirelessUpdateStatus == WirelessUpdateStatus.Unknown && ++unanswered == 60)
                            _wirelessUpdateStatus = WirelessUpdateStatus.Failed;
                    }

                    // The path is removed and the service disabled on every outcome of the wait,
                    // including a timeout.
                    _comInteropObject.GfaFwsCmdRemovePath(filename);
                    _comInteropObject.GfaFwsCmdEnable(0);

                    if (_wirelessUpdateStatus == WirelessUpdateStatus.Complete) success = true;

                }
                catch (WirelessException wex)
                {
                    // Only WirelessException is wrapped; other exceptions pass through after the
                    // finally block disconnects.
                    throw new WirelessException("Unable to update the firmware of the wireless device. Please check that the wireless device is connected.", wex);
                }
                finally
                {
                    Disconnect();
                }
            }

            return success;
        }

        /// <summary>
        /// Abort the GfAngel update file
        /// </summary>
        /// <param name="filename"></param>
        public void AbortUpdate(string filename)
        {
            // Does nothing unless an update is under way. Setting Failed ends UpdateFirmware's
            // wait loop, which then removes the path and disables the service again.
            if (_wirelessUpdateStatus != WirelessUpdateStatus.Updating) return;

            _comInteropObject.GfaFwsCmdRemovePath(filename);
            _comInteropObject.GfaFwsCmdEnable(0);
            _wirelessUpdateStatus = WirelessUpdateStatus.Failed;
        }

        public bool IsConnected
        {
            get { return _isConnected; }
        }

        public event UpdateProgressDelegate Progress;

        private void OnProgress(UpdateProgressEventArgs e)
        {
            Progress?.Invoke(this, e);
        }

        public void Dispose()
        {
            // Returns at once when there is no interop object; otherwise it disconnects but leaves
            // the field set.
            if (_comInteropObject == null)
                return;

            Disconnect();
        }
    }
}
