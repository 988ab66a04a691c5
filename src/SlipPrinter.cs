/*
 * Looks up installed printers and prints a WPF FlowDocument to a named spooler queue without user
 * interaction. Print opens a local print server, enumerates local and connected queues, picks the
 * one matching the name and passes it to PrintOn. PrintOn checks the queue's status, lays the
 * document out at the slip width and writes it through an XPS writer, wrapped in the Scaled
 * paginator so pages fit the printable area. Spooler problems surface as TransientPrintException
 * and an unknown printer as InvalidOperationException. The server and every enumerated queue are
 * disposed whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;

namespace BelreVan
{
    // Printer lookup and silent printing through the Windows print spooler.
    // No print dialog appears.
    public static class SlipPrinter
    {
        // Installed printer names, sorted.
        public static List<string> InstalledPrinters()
        {
            // Any failure while reading the printer list yields an empty list instead of an
            // exception.
            try
            {
                // InstalledPrinters is a non-generic collection, hence the Cast before sorting.
                return PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .OrderBy(x => x)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        public static void Print(string printerName, FlowDocument doc, int widthMm)
        {
            LocalPrintServer server = null;
            // Every enumerated queue is kept, not only the chosen one, so the finally block can
            // dispose all of them.
            List<PrintQueue> queues = new List<PrintQueue>();
            try
            {
                PrintQueue queue;
                try
                {
                    server = new LocalPrintServer();
                    // Local plus Connections covers printers installed on this machine and
                    // connected network printers.
                    queues.AddRange(server.GetPrintQueues(new[] {
                        EnumeratedPrintQueueTypes.Local,
                        EnumeratedPrintQueueTypes.Connections
                    }));
                    // The name matches case-insensitively against either FullName or Name, so a
                    // network printer can be given with or without its server prefix. The first
                    // match wins.
                    queue = queues.FirstOrDefault(q =>
                        string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    // The spooler could not be reached.
                    throw new TransientPrintException(
                        "Printers could not be read (Windows print spooler): " + ex.Message, ex);
                }
                // This check sits outside the transient wrapping, so callers can tell a wrong
                // printer name from a spooler that is failing for now.
                if (queue == null)
                {
                    throw new InvalidOperationException(
                        "Printer \"" + printerName + "\" is not installed on this computer.");
                }
                try
                {
                    // Only PrintSystemException raised while printing is rewrapped as transient
                    // here.
                    PrintOn(queue, printerName, doc, widthMm);
                }
                catch (PrintSystemException ex)
                {
                    throw new TransientPrintException(
                        "Printer \"" + printerName + "\" could not take the slip " +
                        "(Windows print spooler): " + ex.Message, ex);
                }
            }
            finally
            {
                // Release the spooler handles.
                foreach (PrintQueue q in queues)
                {
                    // Disposal errors are swallowed so cleanup never hides the exception already
                    // on its way out.
                    try { q.Dispose(); }
                    catch (Exception) { }
                }
                if (server != null)
                {
                    try { server.Dispose(); }
                    catch (Exception) { }
                }
            }
        }

        private static void PrintOn(PrintQueue queue, string printerName, FlowDocument doc, int widthMm)
        {
            // Status is checked before any job is created. When several flags are set, the message
            // reports out of paper first, then jammed, then offline, then error.
            if (queue.IsOffline || queue.IsInError || queue.IsPaperJammed || queue.IsOutOfPaper)
            {
                throw new TransientPrintException(
                    "Printer \"" + printerName + "\" is " +
                    (queue.IsOutOfPaper ? "out of paper" :
                     queue.IsPaperJammed ? "jammed" :
                     queue.IsOffline ? "offline" : "in error") + ".");
            }

            // Slip width in device-independent pixels, kept between 30 and 120 mm.
            double slip = Math.Max(30, Math.Min(120, widthMm)) / 25.4 * 96.0;

            // Capabilities give the imageable area and the user print ticket gives the media size.
            // Either may be null, and every use below guards against that.
            PageImageableArea area = queue.GetPrintCapabilities().PageImageableArea;
            PageMediaSize media = queue.UserPrintTicket.PageMediaSize;

            // Printable width from the printer's imageable area; paper size from
            // the print ticket, with the width capped at 400. A slip wider than
            // the printable width is scaled down to fit.
            double width = area != null && area.ExtentWidth > 0 ? area.OriginWidth + area.ExtentWidth : slip;
            // Example: a ticket reporting A4 width (about 793.7) is over 400, so paper falls back
            // to the printable width, still capped at 400.
            double paper = media != null && media.Width.HasValue && media.Width.Value <= 400
                         ? media.Width.Value : Math.Min(width, 400);
            // Without a ticket height the page defaults to 11 inches, which is 1056 DIPs.
            double page = media != null && media.Height.HasValue ? media.Height.Value : 96.0 * 11;
            // Example: widthMm 80 gives a slip of 80 / 25.4 * 96 ≈ 302.4 DIPs. An extent of 270
            // gives a scale of about 0.893. Any extent of 302.4 or more gives 1, so content is
            // never enlarged.
            double scale = area != null && area.ExtentWidth > 0 ? Math.Min(1.0, area.ExtentWidth / slip) : 1.0;

            // Infinite ColumnWidth keeps the FlowDocument in one column. Zero padding and
            // PageWidth = slip make the text wrap at exactly the slip width.
            doc.ColumnWidth = double.PositiveInfinity;
            doc.PagePadding = new Thickness(0);
            doc.PageWidth = slip;

            DocumentPaginator paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            // Layout height is the paper height minus the top origin, divided by scale, so that it
            // fills the printable height after shrinking. Example: page 1056, OriginHeight 10 and
            // scale 0.9 give about 1162.2. The height never drops below 100.
            paginator.PageSize = new Size(slip, Math.Max(100, (page - (area != null ? area.OriginHeight : 0)) / scale));

            // Write is the synchronous call, so the job has been handed to the spooler when this
            // method returns.
            XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(queue);
            writer.Write(new Scaled(paginator, scale,
                area != null ? area.OriginWidth : 0,
                area != null ? area.OriginHeight : 0,
                new Size(paper, page)));
        }

        // Draws each page through a scaling and offset transform on a page of
        // the paper's size.
        private class Scaled : DocumentPaginator
        {
            private readonly DocumentPaginator _inner;
            private readonly double _scale, _left, _top;
            private readonly Size _size;

            public Scaled(DocumentPaginator inner, double scale, double left, double top, Size size)
            {
                _inner = inner;
                _scale = scale;
                _left = left;
                _top = top;
                _size = size;
            }

            /// <summary>
            /// The inner page's visual is placed in a container that is scaled first and then
            /// shifted by the imageable-area origin. The shift is therefore not scaled. Page size,
            /// bleed box and content box are all the full paper size.
            /// </summary>
            public override DocumentPage GetPage(int n)
            {
                DocumentPage page = _inner.GetPage(n);
                return new DocumentPage(new System.Windows.Media.ContainerVisual
                {
                    Children = { page.Visual },
                    Transform = new MatrixTransform(_scale, 0, 0, _scale, _left, _top)
                }, _size, new Rect(_size), new Rect(_size));
            }

            /// <summary>
            /// Page count comes from the inner paginator. The PageSize setter ignores assignments,
            /// so the reported size always stays the paper size.
            /// </summary>
            public override bool IsPageCountValid { get { return _inner.IsPageCountValid; } }
            public override int PageCount { get { return _inner.PageCount; } }
            public override Size PageSize { get { return _size; } set { } }
            public override IDocumentPaginatorSource Source { get { return _inner.Source; } }
        }
    }
}
