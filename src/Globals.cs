/*
 * Process-wide static dictionary mapping a string key to a pair of strings.
 */
using System.Collections.Generic;

namespace RVT2LMV
{
    class Globals
    {
        public static Dictionary<string, KeyValuePair<string, string>> userSuppliedMat = new Dictionary<string, KeyValuePair<string, string>>();
    }
}
