/*
 * One printer station of the Stations tab: where its slips go, which jobs it takes, how they look
 * and which food a kitchen station takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreVan
{
    public class Station
    {
        public string Name { get; set; } = "";
        public string Printer { get; set; } = "";
        public bool IsKitchen { get; set; }
        public bool NewOrders { get; set; }
        public bool Bookings { get; set; }
        public int Copies { get; set; } = 1;
        public string Language { get; set; } = "en";   // "en", "th" or "both"
        public int Width { get; set; } = 80;           // paper width in mm
        public string Food { get; set; } = "all";      // "all", "only" or "rest"
        public List<string> Categories { get; set; } = new List<string>();

        // "only" takes the categories it names, "rest" what no other station's "only" names, anything else all food.
        public bool TakesCategory(string category, List<Station> all)
        {
            if (Food == "only") return Names(category);
            if (Food == "rest") return !all.Any(s => s != null && s != this && s.Food == "only" && s.Names(category));
            return true;
        }

        private bool Names(string category)
        {
            return Categories.Any(c => string.Equals(c.Trim(), category.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
