/*
 * A single background thread keeps asking the shop for work, prints each job and sends the outcome
 * back. Each round of Loop builds a client from the settings and re-checks the licence at most
 * every ten minutes. It then pulls up to ten jobs, offering the station names and installed
 * printers, and passes each job to Handle. Handle answers an id already recorded in done.json with
 * its stored result; otherwise it picks printers through Plan or the booking rules and prints
 * synchronously through the UI dispatcher. Status, job, sound and category events are all posted
 * to that dispatcher, and Stop ends the loop by clearing its thread plus cancellation of the held request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace BelreVan
{
    /// <summary>
    /// The working part of Online Order Desktop: keeps a shop address and its key open, waits for an order, prints it locally.
    /// When nothing comes back from the shop for while, the next question is held open on the shop's side, so an order reaches
    /// the window instantly and nothing is asked until there is something to say.
    /// </summary>
    public class JobRunner
    {
        private readonly Dispatcher _ui;
        private readonly AppSettings _settings;
        private volatile Thread _thread;
        /// <summary>True on any loop thread that is no longer the current one: Stop clears
        /// _thread and a later Start replaces it, so an old loop still ends on its own.</summary>
        private bool _stop { get { return _thread != Thread.CurrentThread; } }
        /// <summary>
        /// Kept in the settings folder so it survives restarts: a job the shop hands out again
        /// after a lost result is answered from it instead of being printed twice.
        /// </summary>
        private readonly string _doneFile = System.IO.Path.Combine(AppSettings.Folder, "done.json");
        /// <summary>
        /// Loaded lazily by Done and then kept as the single in-memory copy that Remember changes
        /// and writes back.
        /// </summary>
        private Dictionary<string, string[]> _done;      // id -> status, message, finished
        /// <summary>Held while a job is handled, so an old loop's last job never runs beside a new loop's jobs.</summary>
        private readonly object _handling = new object();

        public event Action<bool, string> StatusChanged;   // ok, text: cross-thread, the UI subscribes with a Dispatcher
        public event Action<JobLine> JobDone;              // a line for the live table
        public event Action NewOrder;                      // only for automatic new orders, when Sound is on
        /// <summary>
        /// Starting at MinValue makes the first round check at once; a failed check moves it so the
        /// next check comes about a minute later.
        /// </summary>
        private DateTime _licenceAt = DateTime.MinValue;                       // when the supervisor last verified the licence
        /// <summary>Cooperative cancellation for the held long-poll (/next): a disconnect aborts it at once
        /// instead of waiting out the server hold.</summary>
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        public JobRunner(Dispatcher ui, AppSettings settings) { _ui = ui; _settings = settings; }

        public void Start()
        {
            // A second Start while a thread is set does nothing; Stop clears the reference, so
            // Start after Stop creates a new thread.
            if (_thread != null) return;
            // A cancelled token source cannot be reset, so without a fresh one the new thread
            // would start with a token that is already cancelled.
            if (_cancel.IsCancellationRequested) _cancel = new CancellationTokenSource();
            _thread = new Thread(Loop) { IsBackground = true, Name = "Bridge" };
            _thread.Start();
        }

        public void Stop()
        {
            // The loop checks _stop between steps and Sleep checks it every 250 ms; clearing
            // _thread stops it and lets a later Start run a new thread without waiting for this one.
            _thread = null;
            try { _cancel.Cancel(); } catch { }   // wake a held /next NOW so a disconnect is instant
        }

        private void Status(bool ok, string text)
        {
            var h = StatusChanged;
            // The delegate is copied first so an unsubscribe between the check and the call cannot
            // leave it null; BeginInvoke queues it on the UI thread without blocking the loop.
            if (h != null) _ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() => h(ok, text)));
        }

        private void Loop()
        {
            // Wait in ms after each round: 3000 normally, 0 after a hold that already waited,
            // 15000 when unpaired, 60000 while the device is in use, doubling between 3000 and
            // 30000 on other failures.
            int idle = 3000;
            while (!_stop)
            {
                try
                {
                    // Unpaired settings skip the rest of the round, including the Sleep(idle) at
                    // the end, and are rechecked every 3 seconds.
                    if (!_settings.Paired) { Status(false, "Not paired: enter the shop address and device key."); Sleep(3000); continue; }
                    // A new client each round picks up a changed shop address or key without a
                    // restart.
                    var client = new BridgeClient(_settings.ShopUrl, _settings.DeviceKey());
                    // Once in a while the computer checks with the website that its subscription is still paid.
                    if (_licenceAt.AddMinutes(10) <= DateTime.UtcNow)
                    {
                        // Stamped before the call, so a check that hangs or fails is not repeated
                        // on every round.
                        _licenceAt = DateTime.UtcNow;
                        try
                        {
                            // A bad signature is only logged and the round carries on.
                            if (!Licence.Accept(client.Licence())) Log.Write("Licence from the website has a wrong signature.");
                        }
                        catch (NotPairedException) { throw; }   // really unpaired: the message printed above the button
                        catch (DeviceInUseException) { _licenceAt = DateTime.MinValue; throw; }   // check again at once on the next round
                        catch (Exception ex)
                        {
                            // The shop could not be reached: keep the last licence that was verified while online.
                            Log.Write("Licence check failed: " + ex.Message);
                            // Ten minutes after this stamp is one minute from now, so an
                            // unreachable shop is retried about every minute instead of every ten.
                            _licenceAt = DateTime.UtcNow.AddMinutes(-9);
                        }
                    }
                    // Keep the permanent remote-support link on this device alive.
                    SupportLink.Tick(client);
                    // Names offered to the shop: each named station that has a printer, trimmed,
                    // followed by every installed printer.
                    var list = (from s in _settings.Stations where s != null && !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Printer) select s.Name.Trim())
                        .Concat(SlipPrinter.InstalledPrinters()).ToList();
                    bool changed = false;
                    // At most ten jobs per round, so the licence, support link and status are
                    // refreshed between bursts.
                    for (int i = 0; i < 10 && !_stop; i++)
                    {
                        // Next may be held open on the shop's side; the token lets Stop abort that
                        // hold, and a null job ends the burst with changed as Next set it.
                        var job = client.Next(list, _cancel.Token, out changed);
                        if (job == null) break;
                        // Only the value from a Next that returned null should reach the idle
                        // choice; after ten jobs or a stop it stays false and gives the normal
                        // 3-second wait.
                        changed = false;
                        lock (_handling) Handle(client, job);
                    }
                    var lic = Licence.State();
                    // A non-empty licence message replaces the connected text, so a licence notice
                    // stays visible while the connection works.
                    Status(true, lic.Item2 != "" ? lic.Item2 : "Connected " + DateTime.Now.ToString("HH:mm:ss"));
                    idle = changed ? 0 : 3000;   // it has already waited: re-ask straight away
                }
                catch (OperationCanceledException) when (_stop)
                {
                    // A cancellation while _stop is false falls through to the general handler
                    // below and counts as a disconnection.
                    break;   // the window was closed: just end quietly, no reconnect, no status change
                }
                catch (NotPairedException ex) { Status(false, ex.Message); idle = 15000; }
                catch (DeviceInUseException ex)
                {
                    // A real problem the shop owner must fix: keep asking, slowly, but never as a "disconnection".
                    Status(false, ex.Message);
                    Log.Write("Device in use: " + ex.Message);
                    idle = 60000;
                }
                catch (Exception ex)
                {
                    Status(false, "Not connected: " + ex.Message);
                    Log.Write("Loop: " + ex.Message);
                    // Example: 3000 → 6000 → 12000 → 24000 → 30000 on successive failures; from 0
                    // it restarts at 3000, from 15000 or 60000 it caps at 30000.
                    idle = Math.Min(30000, Math.Max(3000, idle * 2));
                }
                Sleep(idle);
            }
        }

        private void Sleep(int ms)
        {
            // Sleeps in 250 ms slices so Stop is noticed quickly; the total rounds up to a
            // multiple of 250, and 0 does not sleep at all.
            for (int waited = 0; waited < ms && !_stop; waited += 250) Thread.Sleep(250);
        }

        // ---------------------------------------------------------------- done.json

        private Dictionary<string, string[]> Done()
        {
            // Later calls reuse this dictionary, so Remember's changes are seen by Handle's
            // lookups.
            if (_done != null) return _done;
            try
            {
                _done = System.IO.File.Exists(_doneFile)
                    ? new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(System.IO.File.ReadAllText(_doneFile))
                    : null;
            }
            catch { _done = null; }
            // A missing file, a read or parse error, or a file that deserializes to null all start
            // an empty record rather than failing the job.
            if (_done == null) _done = new Dictionary<string, string[]>();
            return _done;
        }

        private void Remember(string id, string status, string message)
        {
            var done = Done();
            // UTC in the round-trip "o" format has a fixed width, so these stamps sort as text in
            // time order for the pruning below.
            done[id] = new[] { status, message, DateTime.UtcNow.ToString("o") };
            // Beyond 500 entries the oldest are dropped, e.g. 503 entries removes the 3 earliest;
            // entries lacking a stamp sort first. ToList collects keys before removal so the
            // dictionary is not changed while enumerated.
            if (done.Count > 500)
                foreach (var k in (from x in done orderby x.Value.Length > 2 ? x.Value[2] : "" select x.Key).Take(done.Count - 500).ToList())
                    done.Remove(k);
            // The whole record is written after every change; a failed write is only logged, so
            // the entry stays in memory for this run but may be gone after a restart.
            try { AppSettings.WriteAtomic(_doneFile, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(done)); }
            catch (Exception ex) { Log.Write("done.json: " + ex.Message); }
        }

        // ---------------------------------------------------------------- a job

        private void Handle(BridgeClient client, Dictionary<string, object> job)
        {
            string id = Slips.S(job, "id");
            string kind = Slips.S(job, "kind");
            string purpose = Slips.S(job, "purpose");
            object po; job.TryGetValue("payload", out po);
            // A missing or non-object payload becomes an empty dictionary so later lookups still
            // have something to read.
            var payload = po as Dictionary<string, object> ?? new Dictionary<string, object>();
            string printRole = Slips.S(payload, "print_role");

            string[] known;
            // Needs at least status and message; a malformed entry is ignored and the job is
            // handled again from scratch.
            if (Done().TryGetValue(id, out known) && known != null && known.Length >= 2)
            {
                // The result did not reach the shop last time: send it again and stop.
                client.Result(id, known[0], known[1]);
                return;
            }

            string status, message, what;

            int printed = 0;   // slips actually delivered to the spooler; nonzero means a retry would duplicate them
            try
            {
                var lic = Licence.State();
                // A receipt is recognised from either the job's purpose or the payload's print
                // role.
                bool receipt = purpose == "receipt" || printRole == "receipt";
                // Label for the live table: a non-print kind is shown as is, print jobs as
                // Receipt, Reprint or New order; bookings overwrite it below.
                what = kind != "print" ? kind : receipt ? "Receipt" : purpose == "reprint" ? "Reprint" : "New order";

                // With a subscription that has lapsed every job is declined HERE, on this computer: the shop is never consulted.
                if (!lic.Item1)
                {
                    status = "error";
                    message = lic.Item2;
                }
                else if (kind != "print")
                {
                    // Refused with error here; further down, every kind but drawer is reported as
                    // unknown instead.
                    status = "error";
                    message = "Online Order Desktop does not do " + kind + " jobs (take payments and open the drawer at the counter).";
                }
                else if (purpose == "booking")
                {
                    what = "Booking";
                    var stations = _settings.Stations.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Printer)).ToList();
                    var targets = new List<Tuple<string, string, int>>();   // label, printer, copies
                    foreach (var pj in Slips.L(payload, "print_jobs"))
                    {
                        // Each named print job is matched to a station by trimmed,
                        // case-insensitive name; with no match the name itself is used as the
                        // printer name.
                        var name = Slips.S(pj, "job").Trim();
                        if (name == "") continue;
                        var s = stations.FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                        // Copies are clamped to 1..5: 0 gives 1, 9 gives 5.
                        targets.Add(Tuple.Create(s != null ? s.Name + " (" + s.Printer + ")" : name, s != null ? s.Printer : name,
                            Math.Max(1, Math.Min(5, (int)Slips.N(pj, "copies")))));
                    }
                    // Without named jobs, each station flagged for bookings prints one copy.
                    if (targets.Count == 0) targets.AddRange(stations.Where(s => s.Bookings).Select(s => Tuple.Create(s.Name + " (" + s.Printer + ")", s.Printer, 1)));
                    if (targets.Count == 0)
                    {
                        // Last resort: the first counter station, else the first kitchen.
                        Station s = stations.FirstOrDefault(x => !x.IsKitchen) ?? stations.FirstOrDefault();
                        if (s != null) targets.Add(Tuple.Create(s.Name + " (" + s.Printer + ")", s.Printer, 1));
                    }
                    foreach (var t in targets)
                        for (int c = 0; c < t.Item3; c++)
                        {
                            // Invoke blocks this thread until the print returns on the UI thread,
                            // so printed counts only finished calls and an exception stops the
                            // remaining copies.
                            _ui.Invoke(DispatcherPriority.Send, (Action)(() => SlipPrinter.Print(t.Item2, Slips.Booking(payload), _settings.WidthOf(t.Item2))));
                            printed++;
                        }
                    // With no target nothing is printed and the job is reported as an error.
                    status = targets.Count == 0 ? "error" : "spooled";
                    message = targets.Count == 0 ? "No printer set up in Online Order Desktop." : "Booking printed on " + string.Join(", ", targets.Select(t => t.Item1)) + " by Online Order Desktop.";
                }
                else
                {
                    Learn(payload);
                    // Passing auto lets counter stations flagged for new orders take part; a
                    // reprint goes only to kitchens unless stations are named.
                    var targets = Plan(payload, receipt, purpose == "auto");
                    var done = new List<string>();
                    foreach (var t in targets)
                    {
                        for (int c = 0; c < t.Copies; c++)
                        {
                            // Counter targets print the full receipt, kitchen targets only the
                            // lines Plan gave them, each in its target's language.
                            _ui.Invoke(DispatcherPriority.Send, (Action)(() => SlipPrinter.Print(t.Printer,
                                t.Receipt ? Slips.Receipt(payload, t.Lang) : Slips.Kitchen(payload, t.Lines, t.Lang), _settings.WidthOf(t.Printer))));
                            printed++;
                        }
                        // Gives labels such as "Kitchen (Printer1) x2" for the result message.
                        done.Add(t.Label + (t.Copies > 1 ? " x" + t.Copies : ""));
                    }
                    status = "spooled";
                    message = done.Count == 0 ? "Nothing to print on this computer for this order." : "Printed on " + string.Join(", ", done) + " by Online Order Desktop.";
                    // The sound event fires only for automatic orders that printed without an
                    // exception and only with Sound enabled.
                    if (purpose == "auto" && _settings.Sound)
                    { var handler = NewOrder; if (handler != null) _ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() => handler())); }
                }
            }
            catch (Exception ex)
            {
                // "retry" only while nothing reached the printer: a second print job carries no "this is a duplicate" guard,
                // so resubmitting after a lost result or a restart could give the customer two docket prints.
                status = Transient(ex) && printed == 0 && kind == "print" ? "retry" : "error";
                message = ex.Message;
                // The label falls back to the raw kind, since the exception may come before it was
                // set.
                what = kind;
                if (status == "error" && printed > 0)
                    message += " (" + printed + " slip(s) of this job already printed: use Reprint on the website if needed.)";
                Log.Write("Job " + id + (status == "retry" ? " will be tried again: " : " failed: ") + ex);
            }

            // Runs after the catch too, so failed or refused jobs of any kind but print and drawer
            // are reported as unknown.
            if (status == "error" && kind != "print" && kind != "drawer") status = "unknown";

            // Anything not spooled starts with a cross; a queued retry changes it below.
            string mark = status == "spooled" ? "✓ " : "✗ ";
            if (status == "retry")
            {
                // The printer may be off or unplugged: let the SHOP hold the slips while the printer comes back, and try again for a while.
                if (message.Length > 480) message = message.Substring(0, 480);
                // A retry is not written to done.json, so when the shop hands the job out again it
                // is printed afresh rather than answered from the record.
                var answer = client.Result(id, status, message);
                string resumed = Slips.S(answer, "status");
                // Queued means the shop keeps the job and offers it again after retry_in seconds;
                // a zero or missing delay is left out of the text.
                if (resumed == "queued")
                {
                    int in_ = (int)Slips.N(answer, "retry_in");
                    mark = "↻ ";
                    message = "Will try again" + (in_ > 0 ? " in " + in_ + " s" : "") + ": " + message;
                }
                else if (resumed != "")
                {
                    // The shop decided for itself (gone, switched off, taken back): let that answer stand.
                    Remember(id, resumed, message);
                    // A final answer is stored so a later delivery of the same id is answered with
                    // it; an empty answer stores nothing and leaves the cross.
                    message = (resumed == "error" ? "Gave up: " : resumed + ": ") + message;
                }
            }
            else
            {
                // Stored before reporting: if Result throws, the exception leaves Handle with no
                // table line, and the next delivery of this id resends the stored result instead
                // of printing again.
                Remember(id, status, message);
                client.Result(id, status, message);
            }

            var line = new JobLine
            {
                At = DateTime.Now.ToString("HH:mm"),
                Order = purpose == "booking" ? "#" + Slips.S(payload.ContainsKey("booking") ? payload["booking"] as Dictionary<string, object> : null, "id")
                                             : Slips.Number(payload),
                What = what,
                Result = mark + message,
            };
            var jobDone = JobDone;
            if (jobDone != null) _ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() => jobDone(line)));   // the UI marshals
        }

        /// <summary>No printer, no paper, a full spool, a port that has not come up yet: worth a try in a little while.</summary>
        private static bool Transient(Exception ex)
        {
            // Walks the whole InnerException chain, so a wrapped network or print failure still
            // counts; anything else, including Plan's no-printer exception, is final.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is TransientPrintException || e is BridgeNetworkException || e is System.Net.Http.HttpRequestException || e is System.Net.WebException) return true;
            }
            return false;
        }

        public event Action<IEnumerable<string>> CategoriesSeen;    // the menu's category names, for the Stations tab

        /// <summary>Categories are RECORDED, never applied: a user's assignment always wins.</summary>
        private void Learn(Dictionary<string, object> payload)
        {
            // Trimmed, non-empty names, de-duplicated case-sensitively, are raised on the UI
            // thread only when at least one exists and someone listens.
            var names = Slips.L(payload, "lines")
                .Select(l => Slips.S(l, "category_name").Trim()).Where(n => n != "").Distinct().ToList();
            var ev = CategoriesSeen;
            if (names.Count > 0 && ev != null) _ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() => ev(names)));
        }

        /// <summary>
        /// One printer and what it gets: a counter target prints a receipt of the whole order, a
        /// kitchen target only Lines; Lang stays en for targets not built from a station.
        /// </summary>
        private class Target
        {
            public string Label;
            public string Printer;
            public bool Receipt;
            public int Copies;
            public List<Dictionary<string, object>> Lines;   // the lines this slip carries
            public string Lang = "en";
        }

        // ---------------------------------------------------------------- which printer(s): the Stations tab

        /// <summary>
        /// The printers THIS computer prints an order on, and what each touches. What the shop named wins;
        /// otherwise the first counter station for a receipt, or the stations set up for new orders (kitchens by category).
        /// Nothing anywhere: the printer named in the order, or the first one installed, so an order is never silent.
        /// </summary>
        private List<Target> Plan(Dictionary<string, object> payload, bool receipt, bool auto)
        {
            // stations are the ones able to print; all keeps every station, with or without a
            // printer, for TakesCategory to consult.
            var stations = _settings.Stations.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Printer)).ToList();
            var all = _settings.Stations.ToList();
            var lines = Slips.L(payload, "lines");
            var targets = new List<Target>();
            // Kitchen targets get a new filtered list while counter targets share the order's own
            // list; only kitchen lists are extended with leftovers below.
            Func<Station, int, Target> make = (s, copies) => new Target
            {
                Label = s.Name + " (" + s.Printer + ")",
                Printer = s.Printer,
                Receipt = !s.IsKitchen,
                Copies = copies,
                Lang = s.Language,
                Lines = s.IsKitchen ? lines.Where(l => s.TakesCategory(Slips.S(l, "category_name"), all)).ToList() : lines,
            };

            // First rule: print jobs named by the shop. A matched kitchen whose categories cover
            // none of the lines is dropped; an unknown name is treated as a printer and gets the
            // whole order.
            foreach (var pj in Slips.L(payload, "print_jobs"))
            {
                var name = Slips.S(pj, "job").Trim();
                if (name == "") continue;
                int count = Math.Max(1, Math.Min(5, (int)Slips.N(pj, "copies")));
                var st = stations.FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (st != null)
                {
                    var t = make(st, count);
                    if (t.Receipt || t.Lines.Count > 0) targets.Add(t);
                }
                else targets.Add(new Target { Label = name, Printer = name, Receipt = receipt, Copies = count, Lines = lines });
            }
            // Any named target overrides the station settings entirely.
            if (targets.Count > 0) return targets;

            if (receipt)
            {
                // A receipt goes once to the first counter station; with no counter station it
                // falls through to the fallback at the end.
                var counter = stations.FirstOrDefault(x => !x.IsKitchen);
                if (counter != null)
                {
                    targets.Add(make(counter, 1));
                    return targets;
                }
            }
            else
            {
                // Stations flagged for new orders: kitchens always, counter stations only for
                // automatic orders, so a reprint produces no extra receipt.
                foreach (var st in stations.Where(x => x.NewOrders && (auto || x.IsKitchen)))
                {
                    var t = make(st, st.Copies);
                    if (t.Receipt || t.Lines.Count > 0) targets.Add(t);
                }
                var kitchens = targets.Where(k => !k.Receipt).ToList();
                // Lines no kitchen takes go to the first kitchen, so nothing is left off.
                var leftover = lines.Where(l => !kitchens.Any(k => k.Lines.Contains(l))).ToList();
                // Contains compares by reference, which works because kitchen lists hold the same
                // line objects. Example: a kitchen taking only Pizza leaves a Drinks line, which
                // is appended to that kitchen's slip.
                if (leftover.Count > 0)
                {
                    var first = kitchens.FirstOrDefault();
                    if (first != null) first.Lines.AddRange(leftover);
                    else
                    {
                        // With no kitchen target, the first kitchen station with a printer takes
                        // the leftovers even if it is not set for new orders.
                        var kitchen = stations.FirstOrDefault(x => x.IsKitchen);
                        if (kitchen != null)
                            targets.Add(new Target { Label = kitchen.Name + " (" + kitchen.Printer + ")", Printer = kitchen.Printer, Copies = kitchen.Copies, Lines = leftover, Lang = kitchen.Language });
                    }
                }
                if (targets.Count > 0) return targets;
            }

            var named = Slips.S(payload, "windows_printer");
            var printer = named != "" ? named : SlipPrinter.InstalledPrinters().FirstOrDefault();
            // Only the absence of both throws, and Handle reports that as a final error because it
            // is not a transient type.
            if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("No printer is set up in Online Order Desktop.");
            // The fallback prints one receipt or one kitchen slip of every line, according to the
            // receipt flag.
            targets.Add(new Target { Label = printer, Printer = printer, Receipt = receipt, Copies = 1, Lines = lines });
            return targets;
        }

        /// <summary>Print a test slip of this station's layout.</summary>
        public static void TestPrint(AppSettings s, Station st)
        {
            // Prints directly on the caller's thread, not through the dispatcher; kitchen layout
            // is given null lines.
            var job = Slips.Sample();
            job["customer"] = "TEST " + st.Name;
            SlipPrinter.Print(st.Printer, st.IsKitchen ? Slips.Kitchen(job, null, st.Language) : Slips.Receipt(job, st.Language), s.WidthOf(st.Printer));
        }

        /// <summary>The menu's category names, read from the shop.</summary>
        public static System.Collections.Generic.List<string> MenuCategories(AppSettings s)
        {
            // Uses its own client and posts an empty body to /menu; failures propagate to the
            // caller, and names keep the first spelling after case-insensitive de-duplication.
            var c = new BridgeClient(s.ShopUrl, s.DeviceKey());
            var r = c.Post("/menu", new Dictionary<string, object>());
            return Slips.L(r, "categories").Select(x => Slips.S(x, "name").Trim()).Where(n => n != "")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
