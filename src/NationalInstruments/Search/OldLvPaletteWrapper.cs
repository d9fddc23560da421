/*
 * Exposes a native palette search library as a search plugin. A query is serialized to UTF-16 XML
 * by ToXML, and the native side reports results through PaletteStatusFn, which queues each XML
 * reply in _resultQueue. AsyncReport drains that queue, parses each reply with FromXML and sends
 * one merged collection through the background worker. RegisterCallback pins the callback delegate
 * and stores its function pointer, and the dispose paths free that pin. _AsyncLock keeps
 * AsyncWorker and the FinishSearch step of CloseClientSession from running at once.
 */
namespace NationalInstruments.Search
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.XPath;
    using NationalInstruments.Search.Composition;
    using NationalInstruments.Search.Plugin;

    [Export(typeof(IPlugin)), PluginMetadata("LvPaletteSearch", "LvPaletteSearch")]
    internal partial class OldLvPaletteWrapper : IPlugin, IDisposable
    {
        /// <summary>
        /// Set by AsyncSearchCore once the engine session is open; cleared by ResetInitFlag.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// XML replies queued by PaletteStatusFn and drained by AsyncReport; AsyncWorker clears the
        /// queue before each search so earlier replies are not merged in.
        /// </summary>
        private Queue<string> _resultQueue;
        /// <summary>
        /// Held by AsyncWorker for the whole search and by CloseClientSession around FinishSearch.
        /// </summary>
        private object _AsyncLock;
        private PaletteStatusFnDelegate _FnDelegate;
        /// <summary>
        /// Keeps _FnDelegate from being collected while native code holds its function pointer;
        /// allocated only while _pFunc is non-null.
        /// </summary>
        private GCHandle _gchDelegate;
        private unsafe void* _pFunc;
        /// <summary>
        /// Native memory holding the engine session ID; null means no open session.
        /// </summary>
        private unsafe uint* _pSession;
        /// <summary>
        /// Search handle passed to AbortAsyncSearch and FinishSearch when the session closes.
        /// </summary>
        private unsafe void* _hNSPltSch;
        /// <summary>
        /// Status from the most recent callback, stored whether or not a result string came with
        /// it.
        /// </summary>
        private int _status;
        /// <summary>
        /// Domain name given to every hit and hit list and returned by ActiveCategories.
        /// </summary>
        private static string s_category = "LvPaletteSearch";

        public unsafe OldLvPaletteWrapper()
        {
            this._isInitialized = false;
            this._resultQueue = new Queue<string>();
            this._AsyncLock = new object();
            this._pFunc = null;
            this._pSession = null;
            this._hNSPltSch = null;
        }

        /// <summary>
        /// Closes the session, then frees the delegate handle; the _pFunc check means Free runs at
        /// most once, since GCHandle.Free throws InvalidOperationException on a handle that is
        /// already freed.
        /// </summary>
        private unsafe void ReleaseOnDispose()
        {
            this.CloseClientSession();
            if (this._pFunc != null)
            {
                this._gchDelegate.Free();
                this._pFunc = null;
            }
        }

        private unsafe void ReleaseOnFinalize()
        {
            this.CloseClientSession();
            if (this._pFunc != null)
            {
                this._gchDelegate.Free();
                this._pFunc = null;
            }
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls and their argument expressions are dropped from
        /// builds without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugLog(object message)
        {
            Trace.WriteLine("LOG_SEARCH_OLDLVPALETTE: " + message);
        }

        [SuppressUnmanagedCodeSecurity]
        public unsafe void PaletteStatusFn(uint sessionID, int status, ushort* result)
        {
            this._status = status;
            if (result != null)
            {
                try
                {
                    this._resultQueue.Enqueue(Marshal.PtrToStringUni(new IntPtr(result)));
                }
                catch (SystemException exception)
                {
                    DebugLog("Exception in CLI callback: " + exception);
                }
            }
        }

        /// <summary>
        /// With disposing true, closes the session and frees the delegate handle here; otherwise it
        /// does the same through ReleaseOnFinalize.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.CloseClientSession();
                if (this._pFunc != null)
                {
                    this._gchDelegate.Free();
                    this._pFunc = null;
                }
            }
            else
            {
                this.ReleaseOnFinalize();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs one search on a background worker and sets e.Cancel from the worker's cancellation
        /// state after the lock is released.
        /// </summary>
        public virtual void AsyncWorker(object sender, DoWorkEventArgs e)
        {
            PluginBackgroundWorker worker = (PluginBackgroundWorker) sender;
            AsyncWorkerArgs argument = (AsyncWorkerArgs) e.Argument;
            // 0x1388 is 5000 ms; if another search or CloseClientSession still holds the lock
            // after that, the run fails with code -1003.
            if (!Monitor.TryEnter(this._AsyncLock, 0x1388))
            {
                throw new SearchPluginException((PluginErrorcode)(-1003), "LvPaletteSearch.dll sucks in previous async for more than 5 seconds.");
            }
            try
            {
                this._resultQueue.Clear();
                // A null argument or a cancellation that is already pending skips the search but
                // still clears the queue.
                if ((argument != null) && !worker.CancellationPending)
                {
                    this.AsyncSearchCore(argument.Query, worker);
                }
            }
            finally
            {
                Monitor.Exit(this._AsyncLock);
            }
            e.Cancel = worker.CancellationPending;
        }

        [SuppressUnmanagedCodeSecurity]
        private unsafe void CloseClientSession()
        {
            if (this._pSession != null)
            {
                // Aborting before taking the lock lets a search running under _AsyncLock in
                // AsyncWorker return, so the Monitor.Enter below can be acquired.
                NativeMethods.AbortAsyncSearch(this._hNSPltSch);
                Monitor.Enter(this._AsyncLock);
                NativeMethods.FinishSearch(this._hNSPltSch);
                Monitor.Exit(this._AsyncLock);
                // Closes the session by the ID stored in native memory, then releases that memory
                // with libc free.
                NativeMethods.NISearch_CloseSession(*this._pSession);
                NativeMethods.delete(this._pSession);
                this._pSession = null;
            }
        }

        /// <summary>
        /// Requires at least one queued reply, since Dequeue throws InvalidOperationException on an
        /// empty queue. With three queued replies, the first becomes the base collection and the
        /// other two are merged into it before one progress report.
        /// </summary>
        private void AsyncReport(PluginBackgroundWorker worker)
        {
            IHitListCollection results = this.FromXML(this._resultQueue.Dequeue());
            if (this._resultQueue.Count > 0)
            {
                do
                {
                    results.MergeCollection(this.FromXML(this._resultQueue.Dequeue()));
                }
                while (this._resultQueue.Count > 0);
            }
            worker.ReportProgress(0, results);
        }

        /// <summary>
        /// Builds a Palette-domain query with synonym and stemming on and case sensitivity off,
        /// searching the Content and Keyword fields for query.Flat. WriteValue(true) writes "true",
        /// so a query "add" gives a Term with Text "add" and two Field elements.
        /// </summary>
        private string ToXML(IQuery query)
        {
            XmlWriterSettings settings = new XmlWriterSettings {
                Encoding = Encoding.Unicode
            };
            MemoryStream output = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(output, settings);
            writer.WriteStartElement("Query");
            writer.WriteStartAttribute("synonym");
            writer.WriteValue(true);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("stemming");
            writer.WriteValue(true);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("case_sensitivity");
            writer.WriteValue(false);
            writer.WriteEndAttribute();
            writer.WriteStartElement("Domain");
            writer.WriteStartElement("Name");
            writer.WriteString("Palette");
            writer.WriteEndElement();
            writer.WriteStartElement("Property");
            writer.WriteStartAttribute("name");
            writer.WriteString("Duplicate");
            writer.WriteEndAttribute();
            writer.WriteValue(true);
            writer.WriteEndElement();
            writer.WriteStartElement("Property");
            writer.WriteStartAttribute("name");
            writer.WriteString("FilterCategory");
            writer.WriteEndAttribute();
            writer.WriteValue(false);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("Category");
            writer.WriteString("ControlAndFunction");
            writer.WriteEndElement();
            writer.WriteStartElement("TermGroup");
            writer.WriteStartElement("Term");
            writer.WriteStartElement("Text");
            writer.WriteString(query.Flat);
            writer.WriteEndElement();
            writer.WriteStartElement("Field");
            writer.WriteString("Content");
            writer.WriteEndElement();
            writer.WriteStartElement("Field");
            writer.WriteString("Keyword");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Flush();
            writer.Close();
            // Rewinds to the start; StreamReader detects UTF-16 from the byte order mark the
            // writer emits for Encoding.Unicode.
            output.Position = 0L;
            StreamReader readStream = new StreamReader(output);
            string queryString = readStream.ReadToEnd();
            if (readStream != null)
            {
                readStream.Dispose();
            }
            if (output != null)
            {
                output.Dispose();
            }
            return queryString;
        }

        /// <summary>
        /// Turns one reply into a collection holding a single score-sorted hit list; null or empty
        /// input gives an empty collection. For Result norm_score="0.8" with Location "x" and Title
        /// "Add", the hit gets Title "Add", NormScore and RawScore 0.8, and keeps only Location in
        /// Properties.
        /// </summary>
        private HitListCollection FromXML(string result)
        {
            Hit hit = null;
            if (string.IsNullOrEmpty(result))
            {
                return new HitListCollection();
            }
            HitListCollection results = new HitListCollection();
            StringReader input = new StringReader(result);
            XmlReaderSettings readerSettings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Parse,
                XmlResolver = null
            };
            XPathNavigator root = new XPathDocument(XmlReader.Create(input, readerSettings)).CreateNavigator();
            // Moves from the document node to the root element so that Select finds its Result
            // children.
            root.MoveToFirstChild();
            HitList list = new HitList { Domain = s_category };
            foreach (XPathNavigator navigator in root.Select("Result"))
            {
                try
                {
                    hit = new Hit {
                        Domain = s_category
                    };
                    double num = 0.0;
                    // An unparsable or missing norm_score leaves NormScore at the value Hit starts
                    // with, and RawScore copies it either way.
                    if (double.TryParse(navigator.GetAttribute("norm_score", navigator.NamespaceURI), out num))
                    {
                        hit.NormScore = num;
                    }
                    hit.RawScore = hit.NormScore;
                    foreach (XPathNavigator property in navigator.Select("Property"))
                    {
                        hit.Properties.Add(property.GetAttribute("name", navigator.NamespaceURI), property.Value);
                    }
                    // Only hits with both a non-empty Location and a non-empty Title are kept;
                    // Title moves out of Properties into hit.Title.
                    if (!string.IsNullOrEmpty((string) hit.Properties["Location"]) && !string.IsNullOrEmpty((string) hit.Properties["Title"]))
                    {
                        hit.Title = (string) hit.Properties["Title"];
                        hit.Properties.Remove("Title");
                        list.Add(hit);
                        continue;
                    }
                    DebugLog("Invalid result XML: " + navigator.OuterXml);
                }
                catch (KeyNotFoundException)
                {
                    DebugLog("Invalid result XML: " + navigator.OuterXml);
                }
            }
            list.SortByScore();
            // Tags the list with the mergeSort key.
            list.Properties.Add(HitList.mergeSort, null);
            results.Add(list.Domain, list);
            input.Dispose();
            return results;
        }

        /// <summary>
        /// Idempotent: the delegate is pinned and converted only once, and its function pointer
        /// stays valid until the handle is freed.
        /// </summary>
        private unsafe void RegisterCallback()
        {
            if (this._pFunc == null)
            {
                this._FnDelegate = new PaletteStatusFnDelegate(this.PaletteStatusFn);
                this._gchDelegate = GCHandle.Alloc(this._FnDelegate);
                IntPtr ptr = Marshal.GetFunctionPointerForDelegate(this._FnDelegate);
                this._pFunc = ptr.ToPointer();
            }
        }

        public virtual void ResetInitFlag()
        {
            this._isInitialized = false;
        }

        private unsafe void UnregisterCallback()
        {
            if (this._pFunc != null)
            {
                this._gchDelegate.Free();
                this._pFunc = null;
            }
        }

        public virtual bool IsInitialized
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this._isInitialized;
            }
        }

        public virtual string ActiveCategories
        {
            get
            {
                return s_category;
            }
        }
    }
}
