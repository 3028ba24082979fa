/*
 * The model every device kind shares: identity, availability, the on flag, the console and
 * exception delegates, and the polling hook a paired page calls once after it is built.
 * SOLNOTECMovingDevice adds the open/close state that relays, covers, fans, locks and sensors
 * report, with isMoving true while the state is opening or closing.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Identity and availability of one device, as the host shows it.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        #region Delegates

        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;

        #endregion

        #region Identity

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;

        #endregion

        #region State

        public bool isAvailable { get; set; } = true;
        public bool isInitialized { get; set; }
        public bool isOn { get; set; }

        /// <summary>
        /// True when the device reads its own state on request; the page then calls pollingUpdate once.
        /// </summary>
        public bool hasPolling { get; set; }

        public virtual void pollingUpdate()
        {
            onConsole?.Invoke("SOLNOTECBaseDevice.pollingUpdate " + ID);
        }

        #endregion
    }

    /// <summary>
    /// A device that reports an open/close state and may travel between the two.
    /// </summary>
    public class SOLNOTECMovingDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.closed;

        /// <summary>
        /// True when the device reports opening and closing as well as the end states.
        /// </summary>
        public bool hasTransition { get; set; }

        public bool isMoving
        {
            get { return state == SOLNOTECMoveState.opening || state == SOLNOTECMoveState.closing; }
        }
    }
}
