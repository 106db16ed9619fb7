using System;
using System.Text.RegularExpressions;

namespace WirelessUSB
{
    /// <summary>
    /// Finds the attached beltpacks and takes each through its next upgrade step.
    /// </summary>
    public class ConnectionManager
    {
        private readonly ILicenseHandler licenseHandler;

        public ConnectionManager(ILicenseHandler licenseHandler)
        {
            this.licenseHandler = licenseHandler;
        }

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
    }
}
