using GfAngelLib;

namespace WirelessUSB
{
    public partial class USBConnection
    {
        /// <summary>
        /// Creates the COM link object, subscribes to all its events and starts the link on the
        /// beltpack's port. The state callback then tells whether the beltpack answered.
        /// </summary>
        private void Connect(USBConnectedDevice comPort)
        {
            _comInteropObject = new GfAngelCom();
            _comInteropObject.GfaFwsEvtStatus += _comInteropObject_GfaFwsEvtStatus;
            _comInteropObject.GfaFwsEvtStatus += _comInteropObject_GfaFwsEvtStatusTrace;
            _comInteropObject.GfaTrace += _comInteropObject_GfaTrace;
            _comInteropObject.GfaPpMacEvtId += _comInteropObject_GfaPpMacEvtId;
            _comInteropObject.GfaPpMacEvtSubDataChange += _comInteropObject_GfaPpMacEvtSubDataChange;
            _comInteropObject.GfaFpGenEvtLinkdate += _comInteropObject_GfaFpGenEvtLinkdate;
            _comInteropObject.GfaFpGenEvtFwVersion += _comInteropObject_GfaFpGenEvtFwVersion;
            _comInteropObject.GfaFpGenEvtResetInd += _comInteropObject_GfaFpGenEvtResetInd;
            _comInteropObject.GfaFwsEvtProgress += _comInteropObject_GfaFwsEvtProgress;
            _comInteropObject.GfaStateNotify += _comInteropObject_GfaStateNotify;

            _comInteropObject.GfaStart(comPort.ToString());
        }

        /// <summary>
        /// Stops the link and clears the COM object.
        /// </summary>
        private void Disconnect()
        {
            _comInteropObject.GfaStop();
            _comInteropObject = null;
        }
    }
}
