// Stand-in for the device maker's COM link library GfAngelLib, which talks to a beltpack over its
// USB serial port. Here a beltpack is simulated: its state is the text file "COM<n>.txt" (key=value
// lines) in the "Beltpack Tools" folder beside this assembly, shared with the programmer tool's
// stand-in. No file means no beltpack on that port. Events are raised on the calling thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GfAngelLib
{
    public enum GfAngelStateType { GAFS_STOPPED, GAFS_RUNNING }

    public enum GfAngelStatusCodeType { GASC_OK }

    public enum GfAngelFwsDeviceStatusType
    {
        GAFSDS_UNKNOWN, GAFSDS_NO_DEVICE, GAFSDS_NO_FILES_FOUND, GAFSDS_UP_TO_DATE,
        GAFSDS_NO_FILES_MATCHING, GAFSDS_UPDATE_PENDING, GAFSDS_UPDATE_IN_PROGRESS
    }

    public enum GfAngelFwsDeviceProgressType { GAFSPS_IN_PROGRESS, GAFSPS_DONE, GAFSPS_FAILED }

    public class GfAngelCom
    {
        private string stateFile;
        private string firmwarePath;

        public event Action<GfAngelStateType, uint> GfaStateNotify;
        public event Action<string> GfaTrace;
        public event Action<byte, byte, byte, byte, byte> GfaPpMacEvtId;
        public event Action GfaPpMacEvtSubDataChange;
        public event Action<byte, byte, byte, byte, byte> GfaFpGenEvtLinkdate;
        public event Action<string> GfaFpGenEvtFwVersion;
        public event Action<GfAngelStatusCodeType> GfaFpGenEvtResetInd;
        public event Action<uint, GfAngelFwsDeviceStatusType> GfaFwsEvtStatus;
        public event Action<uint, GfAngelFwsDeviceProgressType, uint> GfaFwsEvtProgress;

        /// <summary>
        /// Opens the link on a port such as "COM5"; running only when a beltpack is there.
        /// </summary>
        public void GfaStart(string port)
        {
            stateFile = Path.Combine(Path.GetDirectoryName(typeof(GfAngelCom).Assembly.Location), "Beltpack Tools", port + ".txt");
            var running = File.Exists(stateFile);
            GfaTrace?.Invoke($"<b>{port}</b> link {(running ? "running" : "stopped")}");
            GfaStateNotify?.Invoke(running ? GfAngelStateType.GAFS_RUNNING : GfAngelStateType.GAFS_STOPPED, running ? 0u : 1u);
        }

        public void GfaStop()
        {
            GfaStateNotify?.Invoke(GfAngelStateType.GAFS_STOPPED, 0);
        }

        public void GfaPpMacGetId(out object id)
        {
            id = Convert.FromHexString(Read("ipei"));
        }

        public void GfaPpGeneralGetLinkdate(out object linkDate)
        {
            linkDate = Read("linkdate").Split(' ').Select(byte.Parse).ToArray();
        }

        public void GfaPpMacSetSubscriptionData(byte[] data, byte reserved, string name)
        {
            Write("subscription", Convert.ToHexString(data));
            Write("name", name);
            GfaPpMacEvtSubDataChange?.Invoke();
        }

        public void GfaFwsCmdAddPath(string path)
        {
            firmwarePath = path;
        }

        public void GfaFwsCmdRemovePath(string path)
        {
            firmwarePath = null;
        }

        /// <summary>
        /// Enabling updates the beltpack with the added image when the image is newer than its
        /// firmware. The image's version is read from its name, FSII_BP_1_9_Release_2_10.fws
        /// giving 2.10.
        /// </summary>
        public void GfaFwsCmdEnable(int enable)
        {
            if (enable != 1) return;

            if (!File.Exists(firmwarePath))
            {
                GfaFwsEvtStatus?.Invoke(0, GfAngelFwsDeviceStatusType.GAFSDS_NO_FILES_FOUND);
                return;
            }

            var name = Path.GetFileNameWithoutExtension(firmwarePath);
            var image = Version.Parse(name.Substring(name.LastIndexOf("Release_") + 8).Replace("_", "."));
            if (image <= Version.Parse(Read("firmware")))
            {
                GfaFwsEvtStatus?.Invoke(0, GfAngelFwsDeviceStatusType.GAFSDS_UP_TO_DATE);
                return;
            }

            GfaFwsEvtStatus?.Invoke(0, GfAngelFwsDeviceStatusType.GAFSDS_UPDATE_IN_PROGRESS);
            GfaFwsEvtProgress?.Invoke(0, GfAngelFwsDeviceProgressType.GAFSPS_IN_PROGRESS, 50);
            Write("firmware", image.ToString());
            GfaFwsEvtProgress?.Invoke(0, GfAngelFwsDeviceProgressType.GAFSPS_DONE, 100);
        }

        private Dictionary<string, string> ReadAll()
        {
            return File.ReadAllLines(stateFile).Where(l => l.Contains('='))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        private string Read(string key)
        {
            return ReadAll()[key];
        }

        private void Write(string key, string value)
        {
            var state = ReadAll();
            state[key] = value;
            File.WriteAllLines(stateFile, state.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
