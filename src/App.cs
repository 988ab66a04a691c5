/*
 * The program's start. One instance runs at a time; a start by the watchdog's scheduled task
 * (--watchdog) ends at once after a deliberate stop, while a normal start clears that stop and
 * makes sure the task exists. Then the settings, the main window and the job loop are joined.
 */
using System;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace BelreVan
{
    public static class App
    {
        public const string MutexName = "BelreVan.OnlineOrderDesktop";

        [STAThread]
        public static void Main(string[] args)
        {
            bool first;
            using (new Mutex(true, MutexName, out first))
            {
                if (!first || (args.Contains("--watchdog") && Watchdog.Stopped)) return;
                Watchdog.Stopped = false;
                Watchdog.Ensure();
                Run();
            }
        }

        // Kept apart from Main, so the start rule above runs without loading WPF.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run()
        {
            var settings = AppSettings.Load();
            var window = new MainWindow(settings);
            var runner = new JobRunner(window.Dispatcher, settings);
            runner.StatusChanged += window.ShowStatus;
            runner.JobDone += window.AddLine;
            runner.CategoriesSeen += window.AddCategories;
            runner.NewOrder += () => SystemSounds.Exclamation.Play();
            window.Runner = runner;
            runner.Start();
            new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(window);
        }
    }
}
