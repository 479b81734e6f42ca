using System;
using System.Data;
using log4net;
using Velneto.RISr2.Configuration;
using Velneto.RISr2.Datastore;
using Velneto.RISr2.Datastore.WebReference;

namespace Velneto.RISr2.r2Common.Utils
{
    /// <summary>
    /// The settings of this client, shared by the whole process.
    /// </summary>
    public class GUIConfiguration : SystemConfiguration
    {
        private static readonly GUIConfiguration mInstance = new GUIConfiguration();

        public static GUIConfiguration getInstance()
        {
            return mInstance;
        }

        public int DefTransparentExceptionIndicatorKey { get; set; }
    }
}

namespace Velneto.RISr2.r2Common.Utils.DataSet
{
    public static class ModalityLocation
    {
        /// <summary>
        /// The facility that the modality belongs to, from the Modality lookup table.
        /// </summary>
        public static decimal GetParentFacilityKey(decimal modalityKey)
        {
            Modality modality = (Modality)RISDataStore.getInstance().getLookupTable(nameof(Modality));
            return modality.MODALITY.FindByMODALITY_KEY(modalityKey).FACILITY_KEY;
        }
    }

    public static class LookupTableSelectHelper
    {
        /// <summary>
        /// The table's Select, tried up to tries more times when the table changes while it is read.
        /// </summary>
        public static DataRow[] Select(DataTable table, string filter, string sort, int tries)
        {
            while (true)
            {
                try
                {
                    return table.Select(filter, sort);
                }
                catch (InvalidOperationException) when (tries-- > 0)
                {
                }
            }
        }
    }
}

namespace Velneto.RISr2.Lib.LogWriter
{
    public static class CachedLoggers
    {
        extension(LogManager)
        {
            /// <summary>
            /// log4net's logger of that name; log4net keeps one logger per name.
            /// </summary>
            public static ILog GetCachedLogger(string name)
            {
                return LogManager.GetLogger(typeof(CachedLoggers).Assembly, name);
            }
        }
    }
}
