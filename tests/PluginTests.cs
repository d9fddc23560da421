/*
 * Each test builds its own plug-in through Program.Load and drives AsyncWorker directly on a
 * PluginBackgroundWorker, so a search runs on the calling thread. Run gathers the progress
 * reports, and Search checks that they amount to one hit list. No test shares a plug-in with
 * another, so session state never leaks between tests.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using Example;
    using NationalInstruments.Search.Plugin;
    using Xunit;

    /// <summary>
    /// The plug-in's jobs, run as the host runs them: loaded by the example's Load, each query
    /// through AsyncWorker. Called outside RunWorkerAsync, a worker reports progress at once.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Wraps the text the same way Main does, so AsyncWorker gets an AsyncWorkerArgs holding a
        /// TextQuery as its argument.
        /// </summary>
        private static DoWorkEventArgs Query(string text)
        {
            return new DoWorkEventArgs(new AsyncWorkerArgs(new TextQuery(text)));
        }

        /// <summary>
        /// The handler must be attached before AsyncWorker runs. Reports are raised during that
        /// call, so a handler added afterwards would see none.
        /// </summary>
        private static List<IHitListCollection> Run(IPlugin plugin, PluginBackgroundWorker worker, DoWorkEventArgs args)
        {
            List<IHitListCollection> reports = new List<IHitListCollection>();
            worker.ProgressChanged += (sender, e) => reports.Add((IHitListCollection) e.UserState);
            plugin.AsyncWorker(worker, args);
            return reports;
        }

        private static HitList Search(IPlugin plugin, string text)
        {
            PluginBackgroundWorker worker = new PluginBackgroundWorker { WorkerReportsProgress = true };
            // The inner Single demands exactly one report, and the outer one demands exactly one
            // domain list in it. Any other count throws, which fails the calling test.
            KeyValuePair<string, HitList> list = Assert.Single(Assert.Single(Run(plugin, worker, Query(text))));
            Assert.Equal("LvPaletteSearch", list.Key);
            return list.Value;
        }

        [Fact]
        public void LoadCreatesTheExportedPlugin()
        {
            IPlugin plugin = Program.Load();
            // IsInitialized starts false because the engine session is only opened by the first
            // search.
            Assert.Equal("LvPaletteSearch", plugin.ActiveCategories);
            Assert.False(plugin.IsInitialized);
        }

        [Fact]
        public void SearchReportsOneListInScoreOrderAcrossCategories()
        {
            IPlugin plugin = Program.Load();
            // The engine answers the Array category first, in table order, then String.
            HitList hits = Search(plugin, "LENGTH");
            // String Length comes first although the engine answers String last, so the list is
            // ordered by score across both categories rather than by arrival.
            Assert.Equal(new[] { "String Length", "Reshape Array", "Array Size" }, hits.Select(hit => hit.Title));
            Assert.Equal(
                new object[] { "Functions/String/String Length", "Functions/Array/Reshape Array", "Functions/Array/Array Size" },
                hits.Select(hit => hit.Properties["Location"]));
            // An empty query still yields exactly one report, holding one empty list, because
            // Search would throw on zero reports.
            Assert.Empty(Search(plugin, ""));
            ((IDisposable) plugin).Dispose();
        }

        [Fact]
        public void ResetInitFlagMakesTheNextSearchOpenTheEngineAgain()
        {
            IPlugin plugin = Program.Load();
            Search(plugin, "add");
            Assert.True(plugin.IsInitialized);
            // Clearing the flag makes the next search close the old client session, register the
            // callback again and open a new session. It should then return the same four hits as
            // before.
            plugin.ResetInitFlag();
            Assert.False(plugin.IsInitialized);
            Assert.Equal(4, Search(plugin, "add").Count);
            Assert.True(plugin.IsInitialized);
            ((IDisposable) plugin).Dispose();
        }

        [Fact]
        public void CancelPendingReportsNothing()
        {
            IPlugin plugin = Program.Load();
            PluginBackgroundWorker worker = new PluginBackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // Cancelling before the run sets CancellationPending, so the search should report
            // nothing and mark args.Cancel.
            worker.CancelAsync();
            DoWorkEventArgs args = Query("add");
            Assert.Empty(Run(plugin, worker, args));
            Assert.True(args.Cancel);
        }

        [Fact]
        public void SecondSearchFailsBusyWhileTheFirstHoldsTheLock()
        {
            IPlugin plugin = Program.Load();
            using (ManualResetEventSlim reporting = new ManualResetEventSlim())
            using (ManualResetEventSlim release = new ManualResetEventSlim())
            {
                PluginBackgroundWorker worker = new PluginBackgroundWorker { WorkerReportsProgress = true };
                // The handler blocks until release is set. The first search therefore stays inside
                // its report, holding the lock, while the second one is tried.
                worker.ProgressChanged += (sender, e) =>
                {
                    reporting.Set();
                    release.Wait();
                };
                Thread first = new Thread(() => plugin.AsyncWorker(worker, Query("add")));
                first.Start();
                // The ten-second bound makes the test fail rather than hang if no report arrives.
                Assert.True(reporting.Wait(10000));
                SearchPluginException busy = Assert.Throws<SearchPluginException>(() => Search(plugin, "add"));
                Assert.Equal(-1003, (int) busy.Errorcode);
                // Release must be set before Join, or the first thread stays blocked in its
                // handler and Join never returns.
                release.Set();
                first.Join();
            }
        }

        [Fact]
        public void SearchThatThrowsLeavesThePluginUsable()
        {
            IPlugin plugin = Program.Load();
            // A worker that does not report progress makes the search throw, on a thread of its own.
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    // Reporting progress on a worker whose WorkerReportsProgress is false throws
                    // InvalidOperationException, which is the only exception caught here.
                    plugin.AsyncWorker(new PluginBackgroundWorker(), Query("add"));
                }
                catch (InvalidOperationException exception)
                {
                    error = exception;
                }
            });
            thread.Start();
            thread.Join();
            Assert.NotNull(error);
            // A full search afterwards shows that the throw did not leave the lock held.
            Assert.Equal(4, Search(plugin, "add").Count);
            ((IDisposable) plugin).Dispose();
        }

        [Fact]
        public void DisposeAfterSearchReturnsAndRepeatsHarmlessly()
        {
            IPlugin plugin = Program.Load();
            // The second Dispose must return without throwing.
            Search(plugin, "add");
            ((IDisposable) plugin).Dispose();
            ((IDisposable) plugin).Dispose();
        }
    }
}
