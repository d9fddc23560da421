namespace NationalInstruments.Search
{
    using System;
    using System.Runtime.InteropServices;
    using NationalInstruments.Search.Plugin;

    /// <summary>
    /// The engine's status callback; the engine calls it with the cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void PaletteStatusFnDelegate(uint sessionID, int status, ushort* result);

    internal partial class OldLvPaletteWrapper
    {
        ~OldLvPaletteWrapper()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Opens the engine session on the first search and after ResetInitFlag, runs the query and
        /// reports the engine's replies as one hit list. Runs under _AsyncLock.
        /// </summary>
        private unsafe void AsyncSearchCore(IQuery query, PluginBackgroundWorker worker)
        {
            int status;
            if (!this._isInitialized)
            {
                this.CloseClientSession();
                this.RegisterCallback();
                this._pSession = (uint*) NativeMethods.@new(sizeof(uint));
                fixed (char* name = s_category)
                {
                    status = NativeMethods.NISearch_OpenSession((ushort*) name, this._pSession);
                }
                if (status < 0)
                {
                    throw new SearchPluginException((PluginErrorcode) status, "LvPaletteSearch could not open a search session.");
                }
                this._hNSPltSch = NativeMethods.InitSearchWithContext(*this._pSession, this._pFunc);
                this._isInitialized = true;
            }
            ushort* reply = null;
            fixed (char* text = this.ToXML(query))
            {
                status = NativeMethods.SyncSearch(this._hNSPltSch, (ushort*) text, &reply, 0);
            }
            if (status < 0)
            {
                throw new SearchPluginException((PluginErrorcode) status, "LvPaletteSearch search failed.");
            }
            this._resultQueue.Enqueue(Marshal.PtrToStringUni(new IntPtr(reply)));
            NativeMethods.NISearch_Release(reply);
            // Status 1 says that more replies follow through PaletteStatusFn.
            while ((this._status == 1) && !worker.CancellationPending)
            {
                NativeMethods.Sleep(10);
            }
            if (worker.CancellationPending)
            {
                NativeMethods.AbortAsyncSearch(this._hNSPltSch);
                return;
            }
            this.AsyncReport(worker);
        }
    }
}
