// Stand-in for the search host's framework, which is not on this machine: the plug-in contract,
// the query and the worker that runs it.
namespace NationalInstruments.Search.Plugin
{
    using System;
    using System.ComponentModel;

    public interface IPlugin
    {
        void AsyncWorker(object sender, DoWorkEventArgs e);

        void ResetInitFlag();

        bool IsInitialized { get; }

        string ActiveCategories { get; }
    }

    /// <summary>
    /// The worker on which the host runs a plug-in's AsyncWorker.
    /// </summary>
    public class PluginBackgroundWorker : BackgroundWorker
    {
    }

    public interface IQuery
    {
        /// <summary>
        /// The query as one plain text.
        /// </summary>
        string Flat { get; }
    }

    /// <summary>
    /// A query of plain text, as the host makes it from what the user typed.
    /// </summary>
    public class TextQuery : IQuery
    {
        public TextQuery(string text)
        {
            this.Flat = text;
        }

        public string Flat { get; private set; }
    }

    /// <summary>
    /// The argument the host hands to AsyncWorker.
    /// </summary>
    public class AsyncWorkerArgs
    {
        public AsyncWorkerArgs(IQuery query)
        {
            this.Query = query;
        }

        public IQuery Query { get; private set; }
    }

    public enum PluginErrorcode
    {
    }

    public class SearchPluginException : Exception
    {
        public SearchPluginException(PluginErrorcode errorcode, string message)
            : base(message)
        {
            this.Errorcode = errorcode;
        }

        public PluginErrorcode Errorcode { get; private set; }
    }
}
