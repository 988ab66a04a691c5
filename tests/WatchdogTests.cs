using System.Threading;
using Xunit;

namespace BelreVan.Tests
{
    // The start rule of App.Main, which decides before any WPF type is loaded.
    public class WatchdogTests
    {
        [Fact]
        public void StartsEndAtOnceAfterADeliberateStopOrWhileOneRuns()
        {
            // A start by the watchdog's task after a deliberate stop: a normal start would clear the flag.
            Watchdog.Stopped = true;
            App.Main(new[] { "--watchdog" });
            Assert.True(Watchdog.Stopped);

            // A normal start while another instance holds the mutex.
            bool first;
            using (new Mutex(true, App.MutexName, out first))
                App.Main(new string[0]);
            Assert.True(Watchdog.Stopped);
            Watchdog.Stopped = false;
        }
    }
}
