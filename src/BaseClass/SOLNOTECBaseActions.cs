/*
 * The state and delegates of an account adapter: what it tells the host (console, exceptions,
 * errors, devices added and updated, the begin and end of a link, a refused token) and what the
 * host tells it (polling seconds, temperature scale).
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a cloud account adapter.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        #region Delegates

        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;
        public Action<string> onError = null;
        public Action<SOLNOTECBaseDevice> onAdd = null;
        public Action<SOLNOTECBaseDevice> onUpdate = null;
        public Action onBegin = null;
        public Action onEnd = null;
        public Action onInvalidToken = null;

        #endregion

        #region State

        public int pollingSeconds { get; set; }
        public bool isCentigrade { get; set; }
        public bool isOnline { get; set; }
        public bool isLinked { get; set; }
        public string Address { get; set; } = string.Empty;

        #endregion

        public virtual void Dispose()
        {
            onConsole?.Invoke("SOLNOTECBaseActions.Dispose");
            isLinked = false;
            isOnline = false;
        }
    }
}
