/*
 * Tests the Slips helpers, which read fields from a loosely typed dictionary and turn them into
 * slip text. S, N and L must not throw: a missing key, a null dictionary or a value of the wrong
 * type gives an empty string, zero or an empty list. Number, CustomerNote and Info build the order
 * number, the note and the service line from the same kind of dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace BelreVan.Tests
{
    public class SlipsTests
    {
        [Fact]
        public void AccessorsNeverThrow()
        {
            // The double 19.50 must read back as "19.5", and the text "1,250.5" as 1250.5m, so N
            // accepts a thousands separator.
            var p = new Dictionary<string, object>
            {
                ["price"] = 19.50, ["text"] = "1,250.5", ["bad"] = "abc", ["name"] = "x",
                ["lines"] = new ArrayList { new Dictionary<string, object> { ["a"] = 1 }, "skip", 3 },
            };
            Assert.Equal("19.5", Slips.S(p, "price"));
            Assert.Equal("", Slips.S(p, "missing"));
            Assert.Equal("", Slips.S(null, "price"));
            Assert.Equal(1250.5m, Slips.N(p, "text"));
            Assert.Equal(0m, Slips.N(p, "bad"));
            // Only the dictionary element counts; the string and the number in the list are
            // dropped.
            Assert.Single(Slips.L(p, "lines"));
            Assert.Empty(Slips.L(p, "name"));
            Assert.Empty(Slips.L(p, "missing"));
        }

        [Fact]
        public void NumberFallsBackToOrderId()
        {
            // booking_number wins over order_id, and with neither only the "#" prefix is left.
            Assert.Equal("#B7", Slips.Number(new Dictionary<string, object> { ["booking_number"] = "B7", ["order_id"] = 9 }));
            Assert.Equal("#9", Slips.Number(new Dictionary<string, object> { ["order_id"] = 9 }));
            Assert.Equal("#", Slips.Number(new Dictionary<string, object>()));
        }

        [Fact]
        public void CustomerNoteKeepsOnlyTheHumanNote()
        {
            // Lines are split on both CR LF and LF. Source: and Table: lines are dropped, a Note:
            // label is stripped, and the kept parts are joined with single spaces. "Note: Table:
            // 6" must vanish whole, not leave "Table: 6".
            var p = new Dictionary<string, object> { ["notes"] = "Source: Web\r\nNote: no onions\n\nTable: 5\nNote: Table: 6\nextra rice" };
            Assert.Equal("no onions extra rice", Slips.CustomerNote(p));
        }

        [Fact]
        public void InfoTellsServiceTimeAndPayment()
        {
            // A table makes it DINE IN whatever service says, and no time is shown. Lowercase
            // "paid" reads PAID, while the next case's "PAID" reads NOT PAID.
            Assert.Equal("DINE IN - PAID", Slips.Info(new Dictionary<string, object> { ["service"] = "delivery", ["table"] = "4", ["payment_status"] = "paid", ["service_time"] = "2026-01-01 19:22" }));
            // A service of "Delivery" prints upper case, and an ISO time with seconds and
            // fractions shows as the 12-hour "7:22 pm".
            Assert.Equal("DELIVERY 7:22 pm - NOT PAID", Slips.Info(new Dictionary<string, object> { ["service"] = "Delivery", ["service_time"] = "2026-01-01T19:22:05.123", ["payment_status"] = "PAID" }));
            // With no service the line says PICKUP, an unparsable time is left out, and a missing
            // payment status reads NOT PAID.
            Assert.Equal("PICKUP - NOT PAID", Slips.Info(new Dictionary<string, object> { ["service_time"] = "soon" }));
        }
    }
}
