// The host's part, and no more: loads the palette search plug-in by its marks, runs each
// command-line argument as one query and prints the reported hits.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using NationalInstruments.Search.Composition;
    using NationalInstruments.Search.Plugin;

    public static class Program
    {
        /// <summary>
        /// Finds the class that the plug-in assembly exports as an IPlugin and creates it.
        /// </summary>
        public static IPlugin Load()
        {
            foreach (Type type in Assembly.Load("LvPaletteSearch").GetTypes())
            {
                ExportAttribute export = type.GetCustomAttribute<ExportAttribute>();
                if ((export != null) && (export.ContractType == typeof(IPlugin)))
                {
                    Console.WriteLine("Loaded " + type.GetCustomAttribute<PluginMetadataAttribute>().Name);
                    return (IPlugin) Activator.CreateInstance(type, true);
                }
            }
            throw new InvalidOperationException("LvPaletteSearch exports no IPlugin.");
        }

        public static void Main(string[] args)
        {
            IPlugin plugin = Load();
            foreach (string text in args)
            {
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                using (PluginBackgroundWorker worker = new PluginBackgroundWorker())
                {
                    worker.WorkerReportsProgress = true;
                    worker.WorkerSupportsCancellation = true;
                    worker.DoWork += plugin.AsyncWorker;
                    worker.ProgressChanged += (sender, e) =>
                    {
                        Print(text, (IHitListCollection) e.UserState);
                        done.Set();
                    };
                    worker.RunWorkerCompleted += (sender, e) =>
                    {
                        // A search that reports nothing ends here; one that reports ends in Print.
                        if ((e.Error != null) || e.Cancelled)
                        {
                            Console.WriteLine(text + ": " + (e.Cancelled ? "cancelled" : e.Error.Message));
                            done.Set();
                        }
                    };
                    worker.RunWorkerAsync(new AsyncWorkerArgs(new TextQuery(text)));
                    done.Wait();
                }
            }
            ((IDisposable) plugin).Dispose();
        }

        private static void Print(string text, IHitListCollection hits)
        {
            Console.WriteLine(text + ":");
            foreach (KeyValuePair<string, HitList> list in hits)
            {
                foreach (Hit hit in list.Value)
                {
                    Console.WriteLine("  {0:0.000}  {1}  ({2})", hit.NormScore, hit.Title, hit.Properties["Location"]);
                }
            }
        }
    }
}
