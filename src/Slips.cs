/*
 * Builds printable WPF FlowDocuments from an order payload held as a string-keyed dictionary of
 * loosely typed values. The accessors (S, N, Obj, L, Strings, Raw) read every field so that
 * missing keys, nulls and wrong shapes become empty strings, zero, null or empty lists instead of
 * exceptions. Text helpers derive the order number, ticket source, service line and a cleaned
 * customer note. The layout primitives (Doc, P, Rule, Pair) build paragraphs, dashed separators
 * and label/value rows. Kitchen, Receipt and Booking each start from Doc and append blocks top to
 * bottom, so the order of the Add calls is the printed order, and Sample supplies a payload that
 * all three can render.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelreVan
{
    // Native slip renderer: builds kitchen, receipt and booking slips as
    // FlowDocuments from an order payload.
    public static class Slips
    {
        // ---- payload accessors ------------------------------------------
        public static string S(IDictionary<string, object> d, string k)
        {
            // A null dictionary, a missing key or a null value yields "" rather than null, so
            // callers can compare against "" everywhere. Non-string values are formatted with the
            // invariant culture, so the double 19.50 reads back as "19.5".
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        public static decimal N(IDictionary<string, object> d, string k)
        {
            // Parses the S text with NumberStyles.Any under the invariant culture, so "1,250.5"
            // gives 1250.5. Blank, missing or unparseable text becomes 0, which means a malformed
            // field prints as zero instead of failing.
            decimal n;
            return decimal.TryParse(S(d, k), NumberStyles.Any, CultureInfo.InvariantCulture, out n)
                ? n : 0m;
        }

        public static Dictionary<string, object> Obj(IDictionary<string, object> d, string k)
        {
            // Only a value that is a Dictionary<string, object> comes back. Any other type, a
            // missing key or a null dictionary gives null, so callers must null-check the result.
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }

        static string Money(decimal v)
        {
            // Always two decimals behind a dollar sign with no grouping: 13m gives "$13.00" and
            // -1.5m gives "$-1.50".
            return "$" + v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static List<Dictionary<string, object>> L(IDictionary<string, object> d, string k)
        {
            var out_ = new List<Dictionary<string, object>>();
            object v;
            // The string check matters because a string is itself an IEnumerable of chars. Items
            // that are not dictionaries are dropped, and a missing key gives an empty list, never
            // null.
            if (d != null && d.TryGetValue(k, out v) && v is IEnumerable && !(v is string))
                foreach (var item in (IEnumerable)v)
                {
                    var m = item as Dictionary<string, object>;
                    if (m != null) out_.Add(m);
                }
            return out_;
        }

        // Modifier options arrive as bare name strings, but accepting the
        // {name|value} object shape too keeps this robust to payload drift.
        public static List<string> Strings(IDictionary<string, object> d, string k)
        {
            var out_ = new List<string>();
            object v;
            if (d != null && d.TryGetValue(k, out v) && v is IEnumerable && !(v is string))
                foreach (var item in (IEnumerable)v)
                {
                    // A dictionary item prefers "name" and falls back to "value"; any other item
                    // is converted to text. Blank results are dropped and the rest are trimmed, so
                    // positions do not line up with a parallel list; Raw keeps them aligned.
                    var m = item as Dictionary<string, object>;
                    var s = m != null
                        ? (S(m, "name") != "" ? S(m, "name") : S(m, "value"))
                        : Convert.ToString(item, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(s)) out_.Add(s.Trim());
                }
            return out_;
        }

        // The website packs several diagnostic fields (source, sales
        // department, table, booking number, staff, delivery address,
        // collection…) into the notes, one per line; only the human note is
        // kept, joined onto one line.
        public static string CustomerNote(IDictionary<string, object> p)
        {
            // Each line is trimmed, then blank lines and lines matching WebsiteLine are removed,
            // and a leading "Note:" is stripped from what remains. Notes of "Source: Web", "Note:
            // no onions" and "extra rice" on separate lines give "no onions extra rice". A line
            // like "Note: Table: 5" is dropped, because WebsiteLine accepts the optional prefix.
            return string.Join(" ", S(p, "notes").Replace("\r", "").Split('\n')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0 && !WebsiteLine.IsMatch(x))
                .Select(x => Regex.Replace(x, @"^Note:\s*", "", RegexOptions.IgnoreCase)));
        }

        // Falls back from booking_number to order_id.
        public static string Number(IDictionary<string, object> p)
        {
            var n = S(p, "booking_number");
            // When both fields are empty the result is just "#".
            if (n == "") n = S(p, "order_id");
            return "#" + n;
        }

        static string Source(IDictionary<string, object> p)
        {
            // Matching ignores case, and any other value, including an empty source, prints as
            // ONLINE.
            switch (S(p, "source").ToLowerInvariant())
            {
                case "table": return "QR";
                case "pos": return "DEVICE";
                case "kiosk": return "KIOSK";
                default: return "ONLINE";
            }
        }

        // "7:22 pm". Fractional seconds would defeat every fixed parse format,
        // so strip them first; honour an explicit offset when present; only
        // then fall back to loose parsing.
        static string Time(string iso)
        {
            var s = (iso ?? "").Trim();
            if (s.Length == 0) return "";
            // For example "19:22:05.123+1200" becomes "19:22:05+1200", which the fixed formats
            // below can read.
            s = Fraction.Replace(s, "$1");

            DateTime dt = default(DateTime);
            var ok = false;
            // Zone matches a trailing "Z", "+hh:mm" or "+hhmm". ZoneNoColon then inserts the colon
            // that the K specifier expects, turning "+1200" into "+12:00".
            if (Zone.IsMatch(s))
            {
                DateTimeOffset off;
                var z = ZoneNoColon.Replace(s, "$1:$2");
                if (DateTimeOffset.TryParseExact(z,
                        new[] { "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd HH:mm:ssK",
                                "yyyy-MM-dd'T'HH:mmK", "yyyy-MM-dd HH:mmK" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out off))
                {
                    // The instant is converted to this machine's local zone, so a UTC "Z" time
                    // prints as local wall-clock time.
                    dt = off.LocalDateTime;
                    ok = true;
                }
            }
            else
            {
                // Without an offset, the text is kept as the wall-clock time as written, with no
                // zone conversion; a bare date parses as midnight.
                ok = DateTime.TryParseExact(s,
                        new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss",
                                "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
            }
            // The loose fallback re-reads the original trimmed input, fractional seconds included,
            // and assumes local time.
            if (!ok)
                ok = DateTime.TryParse((iso ?? "").Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                    DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out dt);
            if (!ok) return "";
            // The invariant "tt" gives "PM", which is lowercased here to "pm". Unparseable input
            // returns "", so callers simply leave the time out.
            return dt.ToString("h:mm tt", CultureInfo.InvariantCulture).ToLowerInvariant();
        }

        public static string Info(IDictionary<string, object> p)
        {
            var service = S(p, "service").ToLowerInvariant();
            string mode;
            // A table_name or table value forces DINE IN even when service says delivery, and
            // dine-in never shows a time.
            if (S(p, "table_name") != "" || S(p, "table") != "" || service == "dinein" || service == "table")
                mode = "DINE IN";
            else if (service == "delivery")
                mode = "DELIVERY";
            else
                mode = "PICKUP";
            var time = mode == "DINE IN" ? "" : Time(S(p, "service_time"));
            // For example, service "delivery" with a parsable service_time and payment_status
            // "unpaid" gives "DELIVERY 7:22 pm - NOT PAID". Only the exact lowercase "paid" counts
            // as paid.
            return mode + (time == "" ? "" : " " + time) + " - "
                + (S(p, "payment_status") == "paid" ? "PAID" : "NOT PAID");
        }

        // ---- FlowDocument primitives ------------------------------------
        static Paragraph P(string text, double size, bool bold = false,
                           System.Windows.TextAlignment align = System.Windows.TextAlignment.Left)
        {
            // Null text becomes an empty run. The one-unit top and bottom margins keep consecutive
            // lines close together.
            return new Paragraph(new Run(text ?? ""))
            {
                FontSize = size,
                FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                TextAlignment = align,
                Margin = new System.Windows.Thickness(0, 1, 0, 1),
            };
        }

        // Dashed separator: an overlong dashed Line clipped by its Border so it
        // never paints past the document's width.
        static Block Rule()
        {
            var line = new System.Windows.Shapes.Line
            {
                X1 = 0,
                X2 = 2000,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 },
                Stretch = System.Windows.Media.Stretch.None,
                Margin = new System.Windows.Thickness(0, 4, 0, 4),
                ClipToBounds = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            };
            // A BlockUIContainer is what lets a WPF shape sit among the FlowDocument's paragraphs.
            return new BlockUIContainer(new System.Windows.Controls.Border
            {
                Child = line,
                ClipToBounds = true,
            });
        }

        // A label/value row: the label wraps on the left, the value is
        // right-aligned in its own column.
        static Block Pair(string left, string right, double size, bool bold = false)
        {
            // The Auto column sizes to the value text and the star column takes the remaining
            // width. Long labels therefore wrap, while amounts stay whole and flush right.
            var grid = new System.Windows.Controls.Grid
            {
                ColumnDefinitions =
                {
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) },
                    new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto },
                },
            };
            var a = new System.Windows.Controls.TextBlock
            {
                Text = left,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                FontSize = size,
                FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            };
            var b = new System.Windows.Controls.TextBlock
            {
                Text = right,
                FontSize = size,
                FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                TextAlignment = System.Windows.TextAlignment.Right,
            };
            // Only the value needs a column set; the label stays in the default column 0.
            System.Windows.Controls.Grid.SetColumn(b, 1);
            grid.Children.Add(a);
            grid.Children.Add(b);
            return new BlockUIContainer(grid) { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
        }
        static FlowDocument Doc()
        {
            // Zero page padding and an infinite column width give one column spanning the full
            // printable width, instead of splitting the text into columns. Arial at size 13 is the
            // default for any block that sets no size.
            return new FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                FontSize = 13,
                PagePadding = new System.Windows.Thickness(0),
                ColumnWidth = double.PositiveInfinity,
            };
        }

        // Language mode: "en" | "th" | "both" (en + join + th when a distinct
        // Thai translation exists, otherwise just en).
        const string BothJoin = " / ";

        static string Lang(string en, string th, string lang, string join)
        {
            // A blank Thai text, or one identical to the English, returns the English whatever the
            // mode, and any unrecognised mode also falls back to English. In "both" mode with the
            // " / " join, "Noodles" and a distinct translation t give "Noodles / " followed by t.
            if (string.IsNullOrWhiteSpace(th) || th == en) return en;
            if (lang == "th") return th;
            if (lang == "both") return en + join + th;
            return en; // "en"
        }

        // Option names, blanks kept so positions line up with the translated list.
        static List<string> Raw(IDictionary<string, object> d, string k)
        {
            var out_ = new List<string>();
            object v;
            if (d != null && d.TryGetValue(k, out v) && v is IEnumerable && !(v is string))
                foreach (var item in (IEnumerable)v)
                {
                    var m = item as Dictionary<string, object>;
                    // Unlike Strings, blanks are neither dropped nor trimmed here, so index n in
                    // this list and index n in the Thai list name the same option.
                    string value = m != null
                        ? (S(m, "name") != "" ? S(m, "name") : S(m, "value"))
                        : Convert.ToString(item, CultureInfo.InvariantCulture) ?? "";
                    out_.Add(value);
                }
            return out_;
        }

        // ---- kitchen slip -----------------------------------------------
        public static FlowDocument Kitchen(IDictionary<string, object> p,
                                      IList<Dictionary<string, object>> lines = null,
                                      string lang = "en")
        {
            // A caller may pass lines to print only some of the order. When lines is null, every
            // line in the payload is used.
            var doc = Doc();
            // table_name wins over table; with neither, the customer name heads the slip.
            var table = S(p, "table_name") != "" ? S(p, "table_name") : S(p, "table");
            doc.Blocks.Add(P(table != "" ? "Table " + table : S(p, "customer"),
                26, true, System.Windows.TextAlignment.Left));
            // The printed time is when the slip is made, not when the order was placed.
            doc.Blocks.Add(P("Time: " + DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture),
                size: 11.0, align: System.Windows.TextAlignment.Left));
            doc.Blocks.Add(P("Ticket Type: " + Source(p), 15, true, System.Windows.TextAlignment.Left));
            doc.Blocks.Add(P("Order No: " + Number(p), 13, false, System.Windows.TextAlignment.Left));
            doc.Blocks.Add(P(Info(p), 16, true, System.Windows.TextAlignment.Left));
            // Delivery address on the kitchen slip.
            if (S(p, "service").ToLowerInvariant() == "delivery" && S(p, "address") != "")
                doc.Blocks.Add(P(S(p, "address"), 13, false, System.Windows.TextAlignment.Left));
            doc.Blocks.Add(Rule());

            // Group by category, ordered by category priority; never hide an item.
            foreach (var g in (lines ?? L(p, "lines"))
                .GroupBy(x => S(x, "category_name"))
                .OrderBy(g => g.Min(x => N(x, "category_priority"))))
            {
                // Lines with no category_name share the "" group, which prints without a heading.
                // A missing category_priority counts as 0, so such groups sort first. Ties keep
                // first-appearance order because OrderBy is stable. The Thai heading comes from
                // the group's first line only.
                if (g.Key != "")
                    doc.Blocks.Add(P(Lang(g.Key,
                        S(g.First(), "category_th"), lang, BothJoin), 13, true, System.Windows.TextAlignment.Left));
                foreach (var line in g)
                {
                    // A non-empty kitchen_name takes precedence over name.
                    var en = S(line, "kitchen_name") != "" ? S(line, "kitchen_name") : S(line, "name");
                    // The "0.##" format drops trailing zeros: 2 prints "2 x  ", 1.5 prints "1.5 x
                    // ", and a missing quantity prints "0 x  ".
                    var qty = N(line, "quantity").ToString("0.##", CultureInfo.InvariantCulture) + " x  ";
                    var th = S(line, "name_th");

                    if (lang == "both")
                    {
                        // English and Thai each get their own line; whether the
                        // kitchen name holds Thai script decides which counts
                        // as the first line.
                        bool hasThai = en.Any(c => c >= '\u0E00' && c <= '\u0E7F');
                        string line1 = hasThai
                            ? (string.IsNullOrWhiteSpace(S(line, "name")) ? en : S(line, "name"))
                            : en;
                        // A Thai kitchen_name with an English name and no name_th gives the
                        // English name first and the Thai kitchen name second. An English
                        // kitchen_name with a name_th gives the kitchen name first and name_th
                        // second.
                        string line2 = string.IsNullOrWhiteSpace(th)
                            ? (hasThai ? en : "")
                            : th;
                        doc.Blocks.Add(P(qty + line1, 16, true, System.Windows.TextAlignment.Left));
                        // The second line is dropped when it repeats the first.
                        if (line2 != "" && line2 != line1)
                            doc.Blocks.Add(P("      " + line2, 16, true, System.Windows.TextAlignment.Left));
                    }
                    else
                        doc.Blocks.Add(P(qty + Lang(en, th, lang, ""), 16, true, System.Windows.TextAlignment.Left));
                    // Translations come only from kitchen_options_th, matched by index, even when
                    // the English list fell back to options.
                    var en_opts = Raw(line, "kitchen_options");
                    if (en_opts.Count == 0) en_opts = Raw(line, "options");
                    var th_opts = Raw(line, "kitchen_options_th");
                    for (var n = 0; n < en_opts.Count; n++)
                    {
                        // A skipped blank or Collection row still advances n, so later options
                        // keep pairing with the right translation.
                        var o = en_opts[n].Trim();
                        if (o == "" || o.StartsWith("Collection:", StringComparison.OrdinalIgnoreCase)) continue;
                        // Strip a trailing "(price)" from the modifier line.
                        o = Regex.Replace(o, @"\s*\((-?\d+(?:\.\d+)?)\)\s*$", "");
                        // A missing translation at this index gives "", and Lang then prints the
                        // English alone. The price strip has already turned "Extra egg (2.50)"
                        // into "Extra egg".
                        var oth = n < th_opts.Count ? th_opts[n].Trim() : "";
                        doc.Blocks.Add(P("   * " + Lang(o, oth, lang, BothJoin), 14, false, System.Windows.TextAlignment.Left));
                    }
                    // A multi-line comment prints as one line, with Collection rows removed the
                    // same way as for options.
                    var comment = string.Join(" ", S(line, "comment").Replace("\r", "").Split('\n')
                        .Select(x => x.Trim()).Where(x => x.Length > 0
                            && !x.StartsWith("Collection:", StringComparison.OrdinalIgnoreCase)));
                    if (comment != "") doc.Blocks.Add(P("   * " + comment, 14, false, System.Windows.TextAlignment.Left));
                }
                // Every category group ends with a separator, so the slip reaches the customer
                // note after a rule.
                doc.Blocks.Add(Rule());
            }

            // The customer note comes last, after every item and separator.
            var cn = CustomerNote(p);
            if (cn != "")
                doc.Blocks.Add(P(cn, 16, true, System.Windows.TextAlignment.Left));
            return doc;
        }

        // ---- customer receipt --------------------------------------------
        public static FlowDocument Receipt(IDictionary<string, object> p, string lang = "en")
        {
            var doc = Doc();
            if (S(p, "restaurant") != "")
                doc.Blocks.Add(P(S(p, "restaurant"), 18, true, System.Windows.TextAlignment.Center));
            if (S(p, "restaurant_address") != "")
                doc.Blocks.Add(P(S(p, "restaurant_address"), 11, false, System.Windows.TextAlignment.Center));
            if (S(p, "restaurant_phone") != "")
                doc.Blocks.Add(P("PH: " + S(p, "restaurant_phone"), 11, false, System.Windows.TextAlignment.Center));
            // Tax invoice block, only when a GST number is present.
            var taxInv = Obj(p, "tax_invoice");
            // The tax title prints only under a GST number. A tax_invoice block without a number
            // prints nothing.
            if (taxInv != null && S(taxInv, "gst_number") != "")
            {
                doc.Blocks.Add(P("GST No: " + S(taxInv, "gst_number"), 11, false, System.Windows.TextAlignment.Center));
                if (S(taxInv, "title") != "")
                    doc.Blocks.Add(P(S(taxInv, "title"), 12, true, System.Windows.TextAlignment.Center));
            }
            doc.Blocks.Add(Rule());
            // Always the current date/time, never the order's placement time.
            doc.Blocks.Add(Pair("Date: " + DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                "Time: " + DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture), 11));
            // Name and phone rows appear only when present.
            if (S(p, "customer") != "") doc.Blocks.Add(P("Name: " + S(p, "customer"), 13, false, System.Windows.TextAlignment.Left));
            if (S(p, "phone") != "") doc.Blocks.Add(P("Phone: " + S(p, "phone"), 13, false, System.Windows.TextAlignment.Left));
            // Delivery address — drop it and the driver gets no address.
            if (S(p, "service").ToLowerInvariant() == "delivery" && S(p, "address") != "")
                doc.Blocks.Add(P("Address: " + S(p, "address"), 13, false, System.Windows.TextAlignment.Left));
            doc.Blocks.Add(P("Order No: " + Number(p), 13, false, System.Windows.TextAlignment.Left));
            doc.Blocks.Add(P(Info(p), 15, true, System.Windows.TextAlignment.Left));
            doc.Blocks.Add(Rule());

            // Each line amount is price times quantity, so 2 at 6.50 prints "$13.00". Names go
            // through Lang, but options print untranslated and keep any "(price)" suffix.
            foreach (var line in L(p, "lines"))
            {
                var qty = N(line, "quantity");
                doc.Blocks.Add(Pair(qty.ToString("0.##", CultureInfo.InvariantCulture) + " x  " + Lang(S(line, "name"), S(line, "name_th"), lang, BothJoin),
                    Money(N(line, "price") * qty), 13));
                // Never print the "Collection:" modifier row.
                foreach (var o in Strings(line, "options").Where(o => !o.StartsWith("Collection:", StringComparison.OrdinalIgnoreCase)))
                    doc.Blocks.Add(P("   * " + o, 12, false, System.Windows.TextAlignment.Left));
            }
            doc.Blocks.Add(Rule());

            // Totals: every non-zero row from the totals block except total and tax.
            foreach (var b in L(p, "totals"))
            {
                var code = S(b, "code").ToLowerInvariant();
                // The total codes and tax are skipped here because the total prints from
                // total_cents and tax prints after the payment status. Zero-valued rows are
                // hidden.
                if (code == "total" || code == "order_total" || code == "tax" || N(b, "value") == 0) continue;
                doc.Blocks.Add(Pair(S(b, "title"), Money(N(b, "value")), 12));
            }
            // total_cents is in cents, so 3250 prints "$32.50".
            doc.Blocks.Add(Pair("TOTAL", Money(N(p, "total_cents") / 100m), 18, true));
            foreach (var pay in L(p, "payments"))
            {
                // Payment amounts are in cents as well; a missing amount parses as 0 and the row
                // is skipped.
                var amount = N(pay, "amount_cents");
                if (amount <= 0) continue; // skip zero-amount refund rows on the receipt
                var method = S(pay, "method");
                doc.Blocks.Add(Pair("Paid by " + (string.IsNullOrWhiteSpace(method) ? "Other" : method),
                    Money(amount / 100m), 12));
                var tendered = N(pay, "tendered_cents");
                var change = N(pay, "change_cents");
                // "Given" shows only when tendered exceeds the amount, so an amount of 2850 with
                // 5000 tendered prints "$28.50" then "Given $50.00". Change is read from
                // change_cents, not computed from the difference.
                if (tendered > amount)
                    doc.Blocks.Add(Pair("   Given", Money(tendered / 100m), 12));
                if (change > 0)
                    doc.Blocks.Add(Pair("   Change", Money(change / 100m), 12));
            }
            // The comparison is case-sensitive. Anything other than "paid" or "refunded" prints
            // the amount due from amount_due_cents, so a missing value prints "AMOUNT DUE $0.00".
            var pay_status = S(p, "payment_status");
            doc.Blocks.Add(P(pay_status == "paid" ? "PAID"
                : (pay_status == "refunded" ? "REFUNDED" : "AMOUNT DUE " + Money(N(p, "amount_due_cents") / 100m)),
                14, true, System.Windows.TextAlignment.Left));
            // Non-zero tax rows print after the status line.
            foreach (var b in L(p, "totals"))
                if (S(b, "code").ToLowerInvariant() == "tax" && N(b, "value") != 0)
                    doc.Blocks.Add(Pair(S(b, "title"), Money(N(b, "value")), 12));
            doc.Blocks.Add(Rule());

            // ---- receipt footer ------------------------------------------
            // A sequence of [label, value] rows: "-" draws a separator, a row
            // without a value a plain line, anything else a label/value pair.
            // Malformed rows are skipped.
            object footerRaw;
            // receipt_footer must be a list, and each row must itself be a list. String rows and
            // other values are skipped.
            if (p.TryGetValue("receipt_footer", out footerRaw) && footerRaw is System.Collections.IList
                && !(footerRaw is string))
            {
                var footer = footerRaw as System.Collections.IList;
                bool bottomAny = false;
                foreach (var row in footer)
                {
                    var pair = row as System.Collections.IList;
                    if (pair == null || row is string) continue;
                    var label = pair.Count > 0 ? (Convert.ToString(pair[0], CultureInfo.InvariantCulture) ?? "") : "";
                    var value = pair.Count > 1 ? (Convert.ToString(pair[1], CultureInfo.InvariantCulture) ?? "") : "";
                    // Every list row sets the flag, even an empty one, which prints a blank line.
                    // The closing rule appears only after at least one row.
                    bottomAny = true;
                    // A "-" label draws a rule whatever its value.
                    if (label == "-")
                        doc.Blocks.Add(Rule());
                    else if (value == "")
                        doc.Blocks.Add(P(label, 11, false, System.Windows.TextAlignment.Left));
                    else
                        doc.Blocks.Add(Pair(label, value, 12));
                }
                if (bottomAny)
                    doc.Blocks.Add(Rule());
            }
            doc.Blocks.Add(P("Thank you", 13, false, System.Windows.TextAlignment.Center));
            return doc;
        }

        // ---- booking slip -----------------------------------------------
        public static FlowDocument Booking(IDictionary<string, object> p)
        {
            object raw;
            p.TryGetValue("booking", out raw);
            // A missing or non-dictionary booking becomes an empty dictionary, so the slip still
            // prints with blank fields.
            var b = raw as Dictionary<string, object> ?? new Dictionary<string, object>();
            var doc = Doc();
            doc.Blocks.Add(P("BOOKING #" + S(b, "id"), 22, true, System.Windows.TextAlignment.Center));
            doc.Blocks.Add(Rule());
            // Full human-readable date and time on one line
            // ("Wed 20/05/2026 6:00 PM"), raw values when they don't parse.
            DateTime bookDt;
            // The format is exact, so a time with seconds such as "18:00:00" fails to parse and
            // the raw date and time print instead.
            var whenStr = DateTime.TryParseExact(S(b, "date") + " " + S(b, "time"), "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out bookDt)
                ? bookDt.ToString("ddd dd/MM/yyyy h:mm tt", CultureInfo.InvariantCulture)
                : (S(b, "date") + " " + S(b, "time"));
            doc.Blocks.Add(Pair("When", whenStr, 15, true));
            // When, People and Name always print, even empty. The rows below print only when
            // present.
            doc.Blocks.Add(Pair("People", S(b, "guests"), 15, true));
            doc.Blocks.Add(Pair("Name", S(b, "name"), 14));
            if (S(b, "phone") != "") doc.Blocks.Add(Pair("Phone", S(b, "phone"), 14));
            if (S(b, "table") != "") doc.Blocks.Add(Pair("Table", S(b, "table"), 14));
            if (S(b, "status") != "") doc.Blocks.Add(Pair("Status", S(b, "status"), 14));
            if (S(b, "notes") != "")
            {
                doc.Blocks.Add(Rule());
                doc.Blocks.Add(P("Notes: " + S(b, "notes"), 14, false, System.Windows.TextAlignment.Left));
            }
            doc.Blocks.Add(Rule());
            // Unlike the other slips, this footer uses the 24-hour clock.
            doc.Blocks.Add(P("Printed " + DateTime.Now.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture),
                size: 11, align: System.Windows.TextAlignment.Center));
            return doc;
        }

        // The sample order used for test prints.
        public static Dictionary<string, object> Sample()
        {
            // service_time is UTC in round-trip format, with fractional seconds and a trailing Z.
            // It therefore passes through Fraction and the Zone path in Time and prints as local
            // time about twenty minutes ahead. There are no totals or payments, so the receipt
            // shows only TOTAL and PAID.
            return new Dictionary<string, object>
            {
                ["booking_number"] = "TEST",
                ["source"] = "online",
                ["service"] = "pickup",
                ["payment_status"] = "paid",
                ["service_time"] = DateTime.UtcNow.AddMinutes(20).ToString("o"),
                ["customer"] = "Test Customer",
                ["phone"] = "021 000 0000",
                ["restaurant"] = "Online Order Desktop",
                ["total_cents"] = 3250,
                ["amount_due_cents"] = 0,
                ["notes"] = "Test print - no peanuts",
                ["lines"] = new ArrayList
                {
                    new Dictionary<string, object>
                    {
                        // The double 19.50 reads back through S and N as 19.5. With the Spring
                        // Rolls at 2 x 6.50 the lines sum to 32.50, matching total_cents 3250. No
                        // category_priority is given, so Noodles prints before Starters in order
                        // of appearance. "Hot" pairs with the first kitchen_options_th entry.
                        ["name"] = "Pad Thai Chicken", ["quantity"] = 1, ["price"] = 19.50,
                        ["category_name"] = "Noodles", ["category_th"] = "ก๋วยเตี๋ยว",
                        ["name_th"] = "ผัดไทยไก่", ["options"] = new ArrayList { "Hot" },
                        ["kitchen_options_th"] = new ArrayList { "เผ็ด" },
                    },
                    new Dictionary<string, object>
                    {
                        ["name"] = "Spring Rolls", ["quantity"] = 2, ["price"] = 6.50,
                        ["category_name"] = "Starters", ["category_th"] = "ของว่าง",
                        ["name_th"] = "ปอเปี๊ยะทอด",
                    },
                },
            };
        }

        /// <summary>
        /// Anchored at the line start and ignoring case, this matches a known label followed by a
        /// colon. "Ordered by staff" and "Collection group" allow extra words before the colon, as
        /// in "Ordered by staff member:".
        /// </summary>
        static readonly Regex WebsiteLine = new Regex(
            @"^(Note:\s*)?(Source|Sales Department|Price channel|Table|Booking Number|Ordered by staff\b[^:]*|Delivery address|Collection group\b[^:]*|Collection)\s*:",
            RegexOptions.IgnoreCase);

        // Fractional seconds after hh:mm:ss, stripped before parsing.
        static readonly Regex Fraction = new Regex(@"(\d{1,2}:\d{2}:\d{2})[.,]\d+");
        /// <summary>
        /// Anchored at the end, so only a trailing zone marker counts.
        /// </summary>
        static readonly Regex Zone = new Regex(@"(Z|[+-]\d{2}:?\d{2})$");
        /// <summary>
        /// Matches only a four-digit offset with no colon; "+12:00" passes through unchanged.
        /// </summary>
        static readonly Regex ZoneNoColon = new Regex(@"([+-]\d{2})(\d{2})$");
    }

    // A print failure that a retry may cure.
    public class TransientPrintException : InvalidOperationException
    {
        /// <summary>
        /// Because this type derives from InvalidOperationException, any handler for that base type
        /// also catches it, so a handler meant to retry must come before one for the base type.
        /// </summary>
        public TransientPrintException(string m) : base(m) { }
        public TransientPrintException(string m, Exception inner) : base(m, inner) { }
    }
}
