using System;
using System.Collections.Generic;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IO;
using SOLROTIA.IO.Read;
using SOLROTIA.Shared;
using SOLROTIA.Database.Control;
using SOLROTIA.Operations;
using SOLROTIA.Database.Config;
using SOLROTIA.Operations.ResultMessages;
using SOLROTIA.Database.Control.Control;
using SOLROTIA.Config;
using SOLROTIA.IO.Cluster;
using SOLROTIA.IO.Write.Files;
using SOLROTIA.Database.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Control.Control.Record;
using SOLROTIA.Logging;
using SOLROTIA.Shared.Logging;
using SOLROTIA.P2P.Client;
using SOLROTIA.P2P.Comm.Dispatch;
using SOLROTIA.P2P.Comm;
using SOLROTIA.P2P.Results;

namespace SOLROTIA.Backup.Strategy
{
    static class StrategyHelper
    {
        public static readonly string TrailingAnd = "AND ";

        public static string RemoveTrailingAnd(string s)
        {
            // The check is case-sensitive and needs the trailing space, so "AND" without the
            // space, or "and ", is returned unchanged.
            if (s.EndsWith(StrategyHelper.TrailingAnd))
            {
                // Removes only one trailing "AND "; if a string ends with two, the first stays.
                return s.Remove(s.Length - StrategyHelper.TrailingAnd.Length, StrategyHelper.TrailingAnd.Length);
            }
            else
            {
                return s;
            }
        }

    }

}
