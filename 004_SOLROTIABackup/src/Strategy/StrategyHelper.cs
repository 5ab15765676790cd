/*
 * Holds a helper that strips one trailing "AND " from a string built by appending conditions.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IO;
using SOLROTIA.Shared;
using SOLROTIA.Operations;
using SOLROTIA.Config;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup.Strategy
{
    static class StrategyHelper
    {
        public static readonly string TrailingAnd = "AND ";

        public static string RemoveTrailingAnd(string s)
        {
            if (s.EndsWith(StrategyHelper.TrailingAnd))
            {
                // Example: "x = 1 AND " becomes "x = 1 "; the match is case-sensitive and only one
                // occurrence is removed.
                return s.Remove(s.Length - StrategyHelper.TrailingAnd.Length, StrategyHelper.TrailingAnd.Length);
            }
            else
            {
                return s;
            }
        }

    }

}
