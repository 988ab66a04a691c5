/*
 * STAND-IN for the licence check. The shop signs its licence with its maker's key, which this
 * project does not hold, and none is made: no licence verifies here, so every job is declined on
 * this computer before anything is printed.
 */
using System;

namespace BelreVan
{
    public static class Licence
    {
        public static bool Accept(string signed)
        {
            return false;
        }

        public static Tuple<bool, string> State()
        {
            return Tuple.Create(false, "No paid subscription is verified: jobs are declined on this computer.");
        }
    }
}
