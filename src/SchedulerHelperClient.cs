using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections.Concurrent;
using log4net;
using Velneto.RISr2.Lib.LogWriter;
using Velneto.RISr2.r2Common.Utils;
using Velneto.RISr2.r2Common.Utils.DataSet;
using Velneto.RISr2.Datastore;
using Velneto.RISr2.Datastore.WebReference;
using SchedulingDataModel.DataModel;

namespace SchedulingClientAdapter
{
    /// <summary>
    /// This class includes all the helper function that is needed by schedulingserver
    /// </summary>
    public class SchedulerHelperClient
    {
        /// <summary>
        /// Logger to write internal availability cache log messages to
        /// </summary>
        public static readonly ILog internalCacheLogger = LogManager.GetCachedLogger("r2ui.Scheduling.InternalAvailabilityCache");

        /// <summary>
        /// One byte for each two minutes of a 1440-minute day, so 720 bytes.
        /// </summary>
        public static byte[] EmptySignature = new byte[1440 / 2];
        /// <summary>
        /// Key is the SPS code key text and the modality key text joined by "|", so pairs such as
        /// 1 and 23 and 12 and 3 keep apart. The dictionary is static and safe for threads, and
        /// nothing shown ever takes entries out of it.
        /// </summary>
        private static ConcurrentDictionary<string, decimal> mModalityDurationBySPSKeyandModaity = new ConcurrentDictionary<string, decimal>();

        #region Internal Cache
        /// <summary>
        /// A value type whose fields are compared one by one, so two keys with the same day,
        /// version, scheme and kind land in the same cache slot.
        /// </summary>
        private struct CacheKeyHelper
        {
            public short Day;
            public decimal TemplateVer;
            public decimal Schema;
            public bool ForResources;
        }
        private static ConcurrentDictionary<CacheKeyHelper, DataRow[]> mCache = new ConcurrentDictionary<CacheKeyHelper, DataRow[]>();
        private static DateTime mStoredLastLookupUpdateDate = DateTime.Now;
        private static ScheduleTemplate mScheduleTemplateItemTable;
        #endregion

        #region Public

        /// <summary>
        /// Calculate the duration for a given SPS using the information passed in
        /// </summary>
        /// <param name="sps"></param>
        /// <param name="sequence"></param>
        /// <param name="spsID"></param>
        /// <param name="modalityKey"></param>
        /// <param name="MinimumStudyDuration"></param>
        /// <param name="StudyDurationPercentModifier"></param>
        /// <param name="SpsDetail"></param>
        /// <param name="SpsCodes"></param>
        /// <param name="md"></param>
        /// <returns></returns>
        public static int GetStudyDuration(decimal sps, string sequence, decimal spsID, decimal modalityKey,
            decimal MinimumStudyDuration, decimal StudyDurationPercentModifier,
           SPSDetail SpsDetail, SPSCodes SpsCodes, ModalityDuration md)
        {
            DataRow[] previouslyExistingSPS;

            SPSDetail.SPSRow SpsDetailRow = null;

            decimal calculatedDuration;

            // If the tool provided us a primary key to the SPS Item, then lets users that... 
            if (spsID != decimal.MinusOne)
                SpsDetailRow = (SPSDetail.SPSRow)SpsDetail.SPS.Select(SpsDetail.SPS.SPS_CODE_KEYColumn.ColumnName + " = " + sps.ToString() +
                    " AND " + SpsDetail.SPS.SPS_IDColumn.ColumnName + " = " + spsID.ToString())[0];
            //Else if the user provided a non empty sequence, use the SPS_CODE and sequence to find the correct
            //SPS item.
            else if (sequence != null && sequence != "")
                SpsDetailRow = (SPSDetail.SPSRow)SpsDetail.SPS.Select(SpsDetail.SPS.SPS_CODE_KEYColumn.ColumnName + " = " + sps.ToString() +
                    " AND " + SpsDetail.SPS.SERIES_SEQUENCE_IDColumn.ColumnName + " = " + sequence)[0];
            //Else if the user does not provide the sequence that means they would like to select the non -CM
            //SPS Item in the list that use the same sps code. At this time when a SPS CODE is being copied to be
            //used in a schedule item, we avoid copying SPS codes that have a sequence. Since the front end will not
            //know to provide us this information at this time, we just do a Select query only if the current row does not
            //have a sequence. With this line we could do away from the condition we check when the sequence is null
            //which is the else of this if statement.
            else if (sequence == null || sequence == "")
            {
                previouslyExistingSPS = SpsDetail.SPS.Select(SpsDetail.SPS.SPS_CODE_KEYColumn.ColumnName + " = " + sps.ToString() +
                     " AND " + SpsDetail.SPS.SERIES_SEQUENCE_IDColumn.ColumnName + " IS NULL");

                //If the user's assumption was correct this select would have returned atleast one data row. 
                //If not we use the SPS Code to get the information from the first data row which might happen
                //to be a row that contains a sequence. But as we discussed earlier this will not be the case
                //at the current time. 
                if (previouslyExistingSPS.Length > 0)
                    SpsDetailRow = (SPSDetail.SPSRow)previouslyExistingSPS[0];
                else
                    SpsDetailRow = (SPSDetail.SPSRow)SpsDetail.SPS.Select(SpsDetail.SPS.SPS_CODE_KEYColumn.ColumnName +
                        " = " + sps.ToString())[0];
            }

            calculatedDuration = 0;

            if (!SpsDetailRow.IsDURATIONNull())
                calculatedDuration = SpsDetailRow.DURATION;

            // A modality on the SPS row is used only when the caller passed none, which is -1.
            if (modalityKey == decimal.MinusOne && !SpsDetailRow.IsMODALITY_KEYNull())
                modalityKey = SpsDetailRow.MODALITY_KEY;

            // if modalityKey = -1 it means a modality was not selected so we use look up the SPS - duration value
            // If it is  not equal to -1 we look up to see if the duration value exists in the ModalityDuration table.
            if (modalityKey == decimal.MinusOne || !mModalityDurationBySPSKeyandModaity.ContainsKey(sps.ToString() + "|" + modalityKey.ToString()))
            {
                // if the durations are null then set the duration to min.
                if (SpsDetailRow.IsDURATIONNull())
                {
                    // get sps code row and use the duration from there. 
                    SPSCodes.SPS_CODERow codeRow = SpsCodes.SPS_CODE.FindBySPS_CODE_KEY(sps);
                    if (codeRow == null || codeRow.IsDURATIONNull())
                        calculatedDuration = MinimumStudyDuration;
                    else
                        calculatedDuration = codeRow.DURATION;
                }

                // populate modality cache
                if (modalityKey != decimal.MinusOne)
                {
                    // This replaces the duration from the SPS row or the code row worked out
                    // above, so on this path those values are dropped. The modality value already
                    // includes the percent modifier.
                    calculatedDuration = GetDurationForStudyByModality(sps, sequence, modalityKey,
                        MinimumStudyDuration, StudyDurationPercentModifier, SpsCodes, SpsDetail, md);

                    if (!SpsDetailRow.IsDURATION_MODIFIERNull())
                        calculatedDuration += SpsDetailRow.DURATION_MODIFIER;
                }
            }
            else  //Fetch duration from modality cache as it contains the values. 
            {
                // The cache holds the base duration, so the percent modifier is applied here too.
                calculatedDuration = mModalityDurationBySPSKeyandModaity[sps.ToString() + "|" + modalityKey.ToString()];
                ApplyDurationPercentModifier(ref calculatedDuration, sps, StudyDurationPercentModifier, sequence, SpsDetail);

                if (!SpsDetailRow.IsDURATION_MODIFIERNull())
                    calculatedDuration += SpsDetailRow.DURATION_MODIFIER;
            }

            // The minimum is the floor for every path, including an added DURATION_MODIFIER that
            // is negative.
            if (calculatedDuration < MinimumStudyDuration)
                calculatedDuration = MinimumStudyDuration;

            // The cast cuts off the fraction, so 22.5 minutes becomes 22.
            return (int)calculatedDuration;
        }

        public static decimal GetDurationForStudyByModality(decimal spsKey, string sequence, decimal modalityKey,
            decimal MinimumStudyDuration, decimal StudyDurationPercentModifier,
            SPSCodes spc, SPSDetail spd, ModalityDuration md)
        {
            decimal ret = GetDurationForStudyByModality(spsKey, modalityKey, MinimumStudyDuration, spc, md);

            ApplyDurationPercentModifier(ref ret, spsKey, StudyDurationPercentModifier, sequence, spd);

            return ret;
        }

        public static decimal GetDurationForStudyByModality(decimal spsKey, decimal modalityKey,
            decimal MinimumStudyDuration, SPSCodes spc, ModalityDuration md)
        {
            decimal ret = MinimumStudyDuration;
            // This stores a result only once per pair, so a change to the override or SPS code
            // tables later is not picked up while the process runs.
            if (!mModalityDurationBySPSKeyandModaity.ContainsKey(spsKey.ToString() + "|" + modalityKey.ToString()))
            {
                ModalityDuration.MODALITY_DURATION_OVERRIDERow[] modalityDurations =
                    (ModalityDuration.MODALITY_DURATION_OVERRIDERow[])md.MODALITY_DURATION_OVERRIDE.Select(
                        md.MODALITY_DURATION_OVERRIDE.MODALITY_KEYColumn.ColumnName + " = " + modalityKey +
                        " AND " + md.MODALITY_DURATION_OVERRIDE.SPS_CODE_KEYColumn.ColumnName + " = " + spsKey);

                if (modalityDurations.Length > 0)
                {
                    // Only the first matching override row is used when more than one exists.
                    ret = modalityDurations[0].DURATION;
                    if (ret < MinimumStudyDuration)
                        ret = MinimumStudyDuration;
                }
                else // Look up the generic SPS Code Duration
                {
                    SPSCodes.SPS_CODERow codeRow = spc.SPS_CODE.FindBySPS_CODE_KEY(spsKey);
                    if (codeRow == null || codeRow.IsDURATIONNull())
                        ret = MinimumStudyDuration;
                    else
                        ret = codeRow.DURATION;
                }

                // If another thread filled the same pair first, TryAdd keeps that entry. The cached
                // value is only the base duration; the percent modifier is applied to a copy after this.
                mModalityDurationBySPSKeyandModaity.TryAdd(spsKey.ToString() + "|" + modalityKey.ToString(), ret);
            }
            return mModalityDurationBySPSKeyandModaity[spsKey.ToString() + "|" + modalityKey.ToString()];
        }

        public static void ApplyDurationPercentModifier(ref decimal duration, decimal spsKey, decimal StudyDurationPercentModifier, string sequence, SPSDetail spd)
        {
            SPSDetail.SPSRow[] sps = null;

            if (sequence == null || sequence == "")
                sps = (SPSDetail.SPSRow[])spd.SPS.Select(spd.SPS.SPS_CODE_KEYColumn.ColumnName + " = " + spsKey +
                     " AND " + spd.SPS.SERIES_SEQUENCE_IDColumn.ColumnName + " IS NULL");
            else
                sps = (SPSDetail.SPSRow[])spd.SPS.Select(spd.SPS.SPS_CODE_KEYColumn.ColumnName + " = " + spsKey +
                    " AND " + spd.SPS.SERIES_SEQUENCE_IDColumn.ColumnName + " = " + sequence);


            // When no SPS row matches, the duration is left as it came in.
            if (sps.Length > 0)
            {
                DataRow[] spsLinkedByID = spd.SPS_ITEM.Select(spd.SPS_ITEM.SPS_IDColumn.ColumnName + " = " + sps[0].SPS_ID);
                if (spsLinkedByID.Length > 1)
                    duration += (spsLinkedByID.Length - 1) * (duration * (StudyDurationPercentModifier / 100));
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Returns the template items for one weekday, in FROM_TIME time-of-day order, and keeps
        /// them by (day, version, scheme). The rows are shared from the cache, not copied.
        /// </summary>
        private static DataRow[] GetTemplateItems(short Day, decimal TemplateVer, decimal Schema, ScheduleTemplate mst,
            DataView templateItemsForModality, DataView templateItemsForResource)
        {
            if (internalCacheLogger.IsDebugEnabled)
            {
                internalCacheLogger.DebugFormat("SchedulerHelperClient - GetTemplateItems - called with Day {0}, Template ver {1}, Schema key {2}", Day,
                    TemplateVer, Schema);
            }

            CacheKeyHelper cacheKey = new CacheKeyHelper { Day = Day, TemplateVer = TemplateVer, Schema = Schema };

            //When Schema is -1, the cache key uses the scheme configured in scheduleTemplateDefaultScheme
            //of the system configuration, marked as a resource key so that it keeps apart from a
            //modality's items in that scheme.
            if (Schema.Equals(decimal.MinusOne))
            {
                if (internalCacheLogger.IsDebugEnabled)
                {
                    internalCacheLogger.Debug("SchedulerHelperClient - GetTemplateItems - Schema is -1, changing it to the value in config scheduleTemplateDefaultScheme");
                }

                decimal schemaKey = GUIConfiguration.getInstance().scheduleTemplateDefaultScheme;
                cacheKey.Schema = schemaKey;
                cacheKey.ForResources = true;
            }

            if (internalCacheLogger.IsDebugEnabled)
            {
                internalCacheLogger.Debug("SchedulerHelperClient - GetTemplateItems - Checking if the key exists in the cache");
            }

            if (mCache.ContainsKey(cacheKey))
            {
                if (internalCacheLogger.IsDebugEnabled)
                {
                    internalCacheLogger.Debug("SchedulerHelperClient - GetTemplateItems - Key exists in the cache - returning results for that key.");
                }

                return mCache[cacheKey];
            }

            DataRow[] rows = null;
            DataRowView[] dataRowViewItems = null;

            // if the Schema is -1 then use the resource template items.
            if (Schema == decimal.MinusOne)
            {
                dataRowViewItems = templateItemsForResource.FindRows(new Object[] { TemplateVer, Day });
            }
            else
            {
                dataRowViewItems = templateItemsForModality.FindRows(new Object[] { TemplateVer, Day, Schema });
            }

            var orderedDataRowViewItems = dataRowViewItems.OrderBy(x => ((ScheduleTemplate.SCHEDULE_TEMPLATE_ITEMRow)x.Row).FROM_TIME.TimeOfDay);

            //Convert from DataRowViews to DataRows.
            rows = new DataRow[orderedDataRowViewItems.Count()];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = orderedDataRowViewItems.ElementAt(i).Row;
            }

            // If another thread added the key first, TryAdd keeps that entry and this call still
            // returns its own array.
            mCache.TryAdd(cacheKey, rows);
            return rows;

        }// end GetTemplateItems() 


        #region InternalCachePrivateMembers
        private static CacheKeyHelper GetCacheKeyByDataRow(
            DataRow arrRowToIterate,
            bool isDeletedRow)
        {
            if (internalCacheLogger.IsDebugEnabled)
            {
                internalCacheLogger.DebugFormat("SchedulerHelperClient - GetCacheKeyByDataRow - Entered - is deleted row? {0}", isDeletedRow);
            }

            // A deleted row only holds its primary key in column 0, so day, version and scheme
            // have to be read from the template copy stored before this delta.
            if (isDeletedRow)
            {
                ScheduleTemplate.SCHEDULE_TEMPLATE_ITEMRow arrRow = mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.FindBySCHEDULE_TEMPLATE_ITEM_KEY(Convert.ToDecimal(arrRowToIterate[0]));
                if (arrRow != null)
                {
                    if (internalCacheLogger.IsDebugEnabled)
                    {
                        internalCacheLogger.Debug("SchedulerHelperClient - GetCacheKeyByDataRow - Found deleted pk in stored lookup copy.");
                        internalCacheLogger.Debug(
                            string.Format(
                                "SchedulerHelperClient - GetCacheKeyByDataRow - Key to remove " +
                                "from cache dictionary - Day {0}, Template ver {1}, Schema key {2}",
                                        arrRow[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.DAY_OF_WEEKColumn.ColumnName],
                                        arrRow[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_TEMPLATE_VERSION_KEYColumn.ColumnName],
                                        arrRow[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_SCHEME_KEYColumn.ColumnName]));
                    }

                    return new CacheKeyHelper
                    {
                        Day = Convert.ToInt16(arrRow[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.DAY_OF_WEEKColumn.ColumnName]),
                        TemplateVer = (decimal)arrRow[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_TEMPLATE_VERSION_KEYColumn.ColumnName],
                        Schema = (decimal)arrRow[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_SCHEME_KEYColumn.ColumnName]
                    };
                }
            }
            else
            {
                // if this is a modified / new row, we get the properties we need from the row directly
                if (arrRowToIterate != null)
                {
                    if (internalCacheLogger.IsDebugEnabled)
                    {
                        internalCacheLogger.Debug("SchedulerHelperClient - GetCacheKeyByDataRow - need to purge added / modified rows from stored cache.");
                        internalCacheLogger.Debug(
                            string.Format(
                                "SchedulerHelperClient - GetCacheKeyByDataRow - Key to remove from cache dictionary - Day {0}, Template ver {1}, Schema key {2}",
                                        arrRowToIterate[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.DAY_OF_WEEKColumn.ColumnName],
                                        arrRowToIterate[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_TEMPLATE_VERSION_KEYColumn.ColumnName],
                                        arrRowToIterate[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_SCHEME_KEYColumn.ColumnName]));
                    }

                    return new CacheKeyHelper
                    {
                        Day = Convert.ToInt16(arrRowToIterate[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.DAY_OF_WEEKColumn.ColumnName]),
                        TemplateVer = (decimal)arrRowToIterate[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_TEMPLATE_VERSION_KEYColumn.ColumnName],
                        Schema = (decimal)arrRowToIterate[mScheduleTemplateItemTable.SCHEDULE_TEMPLATE_ITEM.SCHEDULE_SCHEME_KEYColumn.ColumnName]
                    };
                }
            }

            if (internalCacheLogger.IsDebugEnabled)
            {
                internalCacheLogger.Debug("SchedulerHelperClient - GetCacheKeyByDataRow - The key was in the list of deleted PKs, but was not found on our local copy, return a dummy cache dict key");
            }

            // A Day of -1 marks a key that could not be resolved; callers skip it.
            return new CacheKeyHelper { Day = -1 };
        }//end GetCacheKeyByDataRow()


        /// <summary>
        /// Compares the server's last-update time with the stored one. When they differ, it drops
        /// only the cache slots touched by added, changed or deleted template items since the
        /// stored time.
        /// </summary>
        public static void UpdateAvailabilityCache(
            ScheduleTemplate mst)
        {
            // get updated copy of last lookup update date
            DateTime lastLookupUpdateDate =
               RISDataStore.getInstance().getLookupTableLastUpdated(mst.DataSetName);

            if (internalCacheLogger.IsDebugEnabled)
            {
                internalCacheLogger.DebugFormat("SchedulerHelperClient - UpdateAvailabilityCache - Stored update date is {0}, latest update date got from r2ds call is {1}",
                    mStoredLastLookupUpdateDate, lastLookupUpdateDate);
            }

            if (!lastLookupUpdateDate.Equals(mStoredLastLookupUpdateDate))
            {
                if (internalCacheLogger.IsDebugEnabled)
                {
                    internalCacheLogger.Debug("SchedulerHelperClient - UpdateAvailabilityCache - Dates are not equal - need to get the delta and purge local availability cache for modified or deleted rows");
                }

                DataSet delta = ((ServiceWse)RISDataStore.getInstance()).getLookupTable(mst.DataSetName, mStoredLastLookupUpdateDate);

                if (delta != null)
                {
                    List<CacheKeyHelper> listKeysToDelete = new List<CacheKeyHelper>();

                    #region Added and Modified Rows
                    foreach (DataRow arrRowToIterate in delta.Tables[mst.SCHEDULE_TEMPLATE_ITEM.TableName].Rows)
                    {
                        CacheKeyHelper key = GetCacheKeyByDataRow(arrRowToIterate, false);
                        if (!listKeysToDelete.Contains(key) && key.Day != -1)
                            listKeysToDelete.Add(key);
                    }
                    #endregion

                    #region Deleted Rows
                    foreach (DataRow deletedRowToIterate in delta.Tables[mst.SCHEDULE_TEMPLATE_ITEM.TableName + "_DELETED_PKS"].Rows)
                    {
                        CacheKeyHelper key = GetCacheKeyByDataRow(deletedRowToIterate, true);
                        if (!listKeysToDelete.Contains(key) && key.Day != -1)
                            listKeysToDelete.Add(key);
                    }
                    #endregion

                    #region Remove available entries from availability cache
                    // Each changed day, version and scheme drops the resource entry of that scheme too.
                    foreach (CacheKeyHelper key in listKeysToDelete.Concat(listKeysToDelete.Select(key => key with { ForResources = true })))
                    {
                        if (mCache.ContainsKey(key))
                        {
                            if (internalCacheLogger.IsDebugEnabled)
                            {
                                internalCacheLogger.Debug("SchedulerHelperClient - UpdateAvailabilityCache - Removing this key from the dictionary as it was either modified or deleted");
                                internalCacheLogger.DebugFormat("SchedulerHelperClient - UpdateAvailabilityCache - Day {0}, Template ver {1}, Schema key {2}", key.Day,
                                        key.TemplateVer, key.Schema);
                            }

                            DataRow[] val;
                            mCache.TryRemove(key, out val);
                        }
                    }
                    #endregion

                    // The stored date and template copy move forward only with a delta, so a
                    // missing one is asked for again on the next call.
                    mStoredLastLookupUpdateDate = lastLookupUpdateDate;
                    // The stored copy is replaced only after the deleted keys have been resolved,
                    // because resolving them needs the old rows.
                    mScheduleTemplateItemTable = mst;
                }
            }
        }

        public static void InitAvailabilityCache(ScheduleTemplate mst)
        {
            if (internalCacheLogger.IsDebugEnabled)
            {
                internalCacheLogger.Debug("SchedulerHelperClient - InitAvailabilityCache - Init the internal availability cache for the first time");
            }

            mStoredLastLookupUpdateDate = RISDataStore.getInstance().getLookupTableLastUpdated(mst.DataSetName);
            if (internalCacheLogger.IsDebugEnabled)
            {
                internalCacheLogger.DebugFormat("SchedulerHelperClient - InitAvailabilityCache - Init initial stored last update date for schedule template lookup is {0}",
                    mStoredLastLookupUpdateDate);
            }

            // A template copy that was already stored is kept, so calling this again only resets
            // the date.
            if (mScheduleTemplateItemTable == null)
            {
                mScheduleTemplateItemTable = mst;
            }
        }
        #endregion

        #region Schedule_Template
        /// <summary>
        /// Returns the first version, taken in DEFAULT_VERSION order, that has an enabled range
        /// covering the date's month and day, or -1 if none does. Only month and day are compared,
        /// placed in the year of the range's FROM_DATE, or the next year when they come before it.
        /// </summary>
        public static decimal FindTemplateVersion(decimal stKey, DateTime date, ScheduleTemplate st)
        {
            DataRow[] defaultRows = LookupTableSelectHelper.Select(st.SCHEDULE_TEMPLATE_VERSION, st.SCHEDULE_TEMPLATE_VERSION.SCHEDULE_TEMPLATE_KEYColumn.ColumnName + " = " +
                    stKey, st.SCHEDULE_TEMPLATE_VERSION.DEFAULT_VERSIONColumn.ColumnName, 5);

            foreach (DataRow defaultRow in defaultRows)
            {
                decimal versionKey = (decimal)defaultRow[st.SCHEDULE_VERSION_ENABLED_DATE.SCHEDULE_TEMPLATE_VERSION_KEYColumn.ColumnName];
                DataRow[] dateRowsForVersion = LookupTableSelectHelper.Select(st.SCHEDULE_VERSION_ENABLED_DATE,
                    st.SCHEDULE_VERSION_ENABLED_DATE.SCHEDULE_TEMPLATE_VERSION_KEYColumn.ColumnName + " = " + versionKey, "", 5);

                foreach (DataRow dateRowToCheck in dateRowsForVersion)
                {
                    DateTime fromDate = ((DateTime)dateRowToCheck[st.SCHEDULE_VERSION_ENABLED_DATE.FROM_DATEColumn.ColumnName]).Date;
                    DateTime toDate = ((DateTime)dateRowToCheck[st.SCHEDULE_VERSION_ENABLED_DATE.TO_DATEColumn.ColumnName]).Date;

                    //This is a hack to deal with dates from previous years. We need to use the month day and current year since
                    //the day of week is calced for the current year. 

                    //We do not know what the previous and current day of the week they would be so we are not using that info.
                    DateTime dateToCheckWithYearAdjust = DateTime.Now;
                    // Moves the day down until it exists in that year. Example: 29 February
                    // checked against a range starting in 2023 becomes 28 February 2023.
                    int processingDay = date.Day;
                    while (true)
                    {
                        try
                        {
                            dateToCheckWithYearAdjust = new DateTime(fromDate.Year, date.Month, processingDay);
                            break;
                        }
                        catch
                        {
                            //Dont know what to do if we get an exception even with adjusting the day down.
                            if (processingDay < 0)
                                throw;

                            processingDay--;
                        }
                    }

                    // A month and day before FROM_DATE's fall in the next year, so a range that runs
                    // from December into January holds its January dates. Both ends are inclusive.
                    if (dateToCheckWithYearAdjust.CompareTo(fromDate) < 0)
                        dateToCheckWithYearAdjust = dateToCheckWithYearAdjust.AddYears(1);
                    if (dateToCheckWithYearAdjust.CompareTo(fromDate) >= 0 && dateToCheckWithYearAdjust.CompareTo(toDate) <= 0)
                    {
                        return versionKey;
                    }
                }
            }

            return -1;
        }

        public static void GetScheduleForDay(DateTime Date, decimal templatever, decimal Schema, ScheduleTemplate mst,
            List<ScheduleAvailibiltyIndicator> AvlIncList, Dictionary<decimal, decimal> allowedDaysInAdvance, Dictionary<decimal, decimal> allowNextDays,
            DataRow[] modalityExceptions, DataRow[] scheduleExceptions, Velneto.RISr2.Configuration.SystemConfiguration conf,
            DataView templateItemsForModality, DataView templateItemsForResource)
        {
            // Maps to 0 for Sunday up to 6 for Saturday, which matches the DayOfWeek enum values.
            short day = 0;
            switch (Date.DayOfWeek)
            {
                case DayOfWeek.Sunday: day = 0;
                    break;
                case DayOfWeek.Monday: day = 1;
                    break;
                case DayOfWeek.Tuesday: day = 2;
                    break;
                case DayOfWeek.Wednesday: day = 3;
                    break;
                case DayOfWeek.Thursday: day = 4;
                    break;
                case DayOfWeek.Friday: day = 5;
                    break;
                case DayOfWeek.Saturday: day = 6;
                    break;
            }

            DataRow[] template = GetTemplateItems(day, templatever, Schema, mst, templateItemsForModality, templateItemsForResource);
            // When the requested scheme has no items, the default scheme is tried, and an empty
            // result from that is cached as well.
            if (template.Count() == 0)
                template = GetTemplateItems(day, templatever, GetDefaultScheme(), mst, templateItemsForModality, templateItemsForResource);

            List<ScheduleAvailibiltyIndicator> tmpAvilIndcList = new List<ScheduleAvailibiltyIndicator>();
            foreach (ScheduleTemplate.SCHEDULE_TEMPLATE_ITEMRow tempRow in template)
            {
                decimal tempEntryAvaiabilityIndicator = tempRow.AVAILABILITY_INDICATOR_KEY;
                DateTime tempEntryFromTime = tempRow.FROM_TIME;
                DateTime tempEntryToTime = tempRow.TO_TIME;

                // The allow-next-days indicators become the default unavailable indicator once the
                // date is that many days or more ahead. Example: a limit of 2 looked at today
                // covers today and tomorrow only. The days-in-advance indicators become available
                // instead. When an indicator is in both tables, allowNextDays wins.
                if (allowNextDays.ContainsKey(tempEntryAvaiabilityIndicator))
                {
                    int dayscanscheduleinadvance = (int)Date.Date.Subtract(DateTime.Now.Date).TotalDays;
                    if (dayscanscheduleinadvance >= allowNextDays[tempEntryAvaiabilityIndicator])
                        tempEntryAvaiabilityIndicator = conf.DefUnAvailIndKey;
                }
                else if (allowedDaysInAdvance.ContainsKey(tempEntryAvaiabilityIndicator))
                {
                    int dayscanscheduleinadvance = (int)Date.Date.Subtract(DateTime.Now.Date).TotalDays;
                    if (dayscanscheduleinadvance >= allowedDaysInAdvance[tempEntryAvaiabilityIndicator])
                        tempEntryAvaiabilityIndicator = conf.DefAvailIndKey;
                }

                ScheduleAvailibiltyIndicator sai = new ScheduleAvailibiltyIndicator();
                sai.Availibility_Indicator = (int)tempEntryAvaiabilityIndicator;
                // Seconds and smaller parts of the template times are dropped.
                sai.StartTime = Date.Date.AddHours(tempEntryFromTime.Hour).AddMinutes(tempEntryFromTime.Minute);
                sai.EndTime = Date.Date.AddHours(tempEntryToTime.Hour).AddMinutes(tempEntryToTime.Minute);
                tmpAvilIndcList.Add(sai);
            }

            if (scheduleExceptions != null)
            {
                // Schedule exceptions use only their time of day, placed on this date, and are
                // applied before the modality exceptions, which use full date-times. So a modality
                // exception overlapping a schedule exception cuts into it. Modality exceptions
                // have no null check.
                tmpAvilIndcList = AddExceptions(Date, scheduleExceptions, tmpAvilIndcList, "FROM_TIME", "TO_TIME", "AVAILABILITY_INDICATOR_KEY", true);
            }
            tmpAvilIndcList = AddExceptions(Date, modalityExceptions, tmpAvilIndcList, "FROM_DATE", "TO_DATE", "availability_indicator_key", false);

            AvlIncList.AddRange(tmpAvilIndcList);
        }

        private static List<ScheduleAvailibiltyIndicator> AddExceptions(DateTime Date, DataRow[] modalityExceptions, List<ScheduleAvailibiltyIndicator> tmpAvilIndcList, string fromColumn, string toColumn, string indicatorColumn, bool ignoreDate)
        {
            foreach (DataRow row in modalityExceptions)
            {
                bool hasAssignedException = false;
                ScheduleAvailibiltyIndicator exceptionToAssignment = new ScheduleAvailibiltyIndicator();
                exceptionToAssignment.Availibility_Indicator = (int)(decimal)row[indicatorColumn];

                if (ignoreDate)
                {
                    exceptionToAssignment.StartTime = Date.Date.Add(((DateTime)row[fromColumn]).TimeOfDay);
                    exceptionToAssignment.EndTime = Date.Date.Add(((DateTime)row[toColumn]).TimeOfDay);
                }
                else
                {
                    exceptionToAssignment.StartTime = (DateTime)row[fromColumn];
                    exceptionToAssignment.EndTime = (DateTime)row[toColumn];
                }

                // An end time with seconds is rounded up to the next whole minute, so 10:14:30
                // becomes 10:15.
                if (exceptionToAssignment.EndTime.Second != 0)
                {
                    int seconds = exceptionToAssignment.EndTime.Second;
                    exceptionToAssignment.EndTime = exceptionToAssignment.EndTime.AddSeconds(-seconds);
                    exceptionToAssignment.EndTime = exceptionToAssignment.EndTime.AddMinutes(1);
                }

                // Clamps to [Date, Date + 1 day − 1 s]. These bounds take Date as it was passed,
                // not Date.Date, so Date should be midnight.
                if (exceptionToAssignment.StartTime < Date)
                {
                    exceptionToAssignment.StartTime = Date;
                }

                if (exceptionToAssignment.EndTime > Date.AddDays(1.0).AddSeconds(-1))
                {
                    exceptionToAssignment.EndTime = Date.AddDays(1.0).AddSeconds(-1);
                }

                DateTime UnavailableStartTime = exceptionToAssignment.StartTime;
                DateTime UnavailableEndTime = exceptionToAssignment.EndTime;
                List<ScheduleAvailibiltyIndicator> TempAvilIndcList = new List<ScheduleAvailibiltyIndicator>();

                // Every slot is compared with the exception's range. The exception is added at
                // most once, and only if some slot overlaps it. Ends are exclusive, so slots that
                // only touch the exception are kept whole. Slots are changed in place, so the
                // caller's objects get altered.
                foreach (ScheduleAvailibiltyIndicator AvlIncToIterate in tmpAvilIndcList)
                {
                    // Part full day, choose tempAvail and block
                    //             ~~~~ tempavail
                    //             s^e ^   ^
                    //          s^   ^ e   ^  ^
                    //           ^   ^      ^  ^    
                    //           bbbbbbbbbbbb 
                    if (AvlIncToIterate.StartTime >= UnavailableStartTime && AvlIncToIterate.StartTime < UnavailableEndTime &&
                        AvlIncToIterate.EndTime > UnavailableStartTime && AvlIncToIterate.EndTime <= UnavailableEndTime)
                    {
                        if (!hasAssignedException)
                        {
                            TempAvilIndcList.Add(exceptionToAssignment);
                            hasAssignedException = true;
                        }
                    }
                    // Part of the start of day, cut it from start and drop one in
                    //        ~~~~
                    //         e ^       ^
                    //   s     ^ e       ^
                    //   ^     ^         ^
                    //   bbbbbbb

                    else if (AvlIncToIterate.StartTime >= UnavailableStartTime && AvlIncToIterate.StartTime < UnavailableEndTime &&
                         AvlIncToIterate.EndTime > UnavailableStartTime && AvlIncToIterate.EndTime > UnavailableEndTime)
                    {
                        AvlIncToIterate.StartTime = UnavailableEndTime;
                        if (!hasAssignedException)
                        {
                            hasAssignedException = true;
                            TempAvilIndcList.Add(exceptionToAssignment);
                        }

                        TempAvilIndcList.Add(AvlIncToIterate);
                    }

                    // Part of the end of day, cut it from end and drop one in
                    //     ~~~~
                    //     ^ s       ^
                    //     ^ ^ s     ^
                    //     ^ ^       ^
                    //     bbbbbbb
                    else if (AvlIncToIterate.StartTime < UnavailableStartTime && AvlIncToIterate.StartTime < UnavailableEndTime &&
                        AvlIncToIterate.EndTime > UnavailableStartTime && AvlIncToIterate.EndTime <= UnavailableEndTime)
                    {
                        AvlIncToIterate.EndTime = UnavailableStartTime;
                        TempAvilIndcList.Add(AvlIncToIterate);

                        if (!hasAssignedException)
                        {
                            hasAssignedException = true;
                            TempAvilIndcList.Add(exceptionToAssignment);
                        }
                    }
                    // Carve into two
                    //     ~~~~
                    //     ^ s  e     ^
                    //     ^ ^  ^ s   ^
                    //     ^ ^  ^ ^   ^
                    //     bbbbbbb
                    else if (AvlIncToIterate.StartTime < UnavailableStartTime && AvlIncToIterate.StartTime < UnavailableEndTime &&
                        AvlIncToIterate.EndTime > UnavailableStartTime && AvlIncToIterate.EndTime > UnavailableEndTime)
                    {
                        ScheduleAvailibiltyIndicator DividedAvilIndc = new ScheduleAvailibiltyIndicator();
                        DividedAvilIndc.StartTime = exceptionToAssignment.EndTime;
                        DividedAvilIndc.EndTime = AvlIncToIterate.EndTime;
                        DividedAvilIndc.Availibility_Indicator = AvlIncToIterate.Availibility_Indicator;
                        AvlIncToIterate.EndTime = exceptionToAssignment.StartTime;

                        TempAvilIndcList.Add(AvlIncToIterate);
                        if (!hasAssignedException)
                        {
                            hasAssignedException = true;
                            TempAvilIndcList.Add(exceptionToAssignment);
                        }
                        TempAvilIndcList.Add(DividedAvilIndc);
                    }
                    // no correlation in time at all, add it as is
                    else
                    {
                        TempAvilIndcList.Add(AvlIncToIterate);
                    }
                }

                tmpAvilIndcList = TempAvilIndcList;
            }
            return tmpAvilIndcList;
        }

        /// <summary>
        /// Returns the key for the default scheme.
        /// </summary>
        /// <returns>Key for default scheme row</returns>
        private static decimal GetDefaultScheme()
        {
            decimal returnVal;
            returnVal = 0;

            ScheduleScheme ss = new ScheduleScheme();
            ss = (ScheduleScheme)RISDataStore.getInstance().getLookupTable(ss.DataSetName);

            // Returns the first non-deleted scheme flagged "Y". If none is flagged, the last
            // non-deleted one is returned; with no rows it returns 0.
            foreach (ScheduleScheme.SCHEDULE_SCHEMERow row in ss.SCHEDULE_SCHEME.Rows)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    returnVal = row.SCHEDULE_SCHEME_KEY;
                    if (row.DEFAULT_FLAG == "Y")
                    {
                        returnVal = row.SCHEDULE_SCHEME_KEY;
                        break;
                    }
                }
            }
            return returnVal;
        }
        #endregion

        /// <summary>
        /// Changes the passed array in place and returns that same array. Callers that want to keep
        /// the original have to pass a copy; passing EmptySignature would change the shared static
        /// array.
        /// </summary>
        public static byte[] RemoveAppointmentsFromSignature(byte[] Signature, ScheduleAptItem[] scheduledToday)
        {
            foreach (ScheduleAptItem item in scheduledToday)
            {
                // Minutes since midnight of the appointment's own start date, from 0 to 1439,
                // which fits the 720-byte signature at two minutes per byte.
                int start = (int)(item.StartTime - item.StartTime.Date).TotalMinutes;
                int end = start + item.Duration;

                int startIndex = start / 2;
                // Rounds the end up so an odd end minute still reaches its half-filled byte, and
                // is capped at the array length so an appointment that runs past midnight stops at
                // the last byte.
                int endIndex = Math.Min((end / 2 + end % 2), Signature.Length);


                for (int i = startIndex; i < endIndex; i++)
                {
                    byte modifyNumber = 0;
                    if (i * 2 >= start && i * 2 < end)
                        modifyNumber += 16;

                    if (i * 2 + 1 >= start && i * 2 + 1 < end)
                        modifyNumber += 1;

                    // Each byte packs two minutes, with the even minute in the high nibble (16)
                    // and the odd minute in the low nibble (1), so one booked minute takes 16 or 1
                    // off the byte. Example: a 30-minute item at 08:01 gives start 481 and end
                    // 511, so indexes 240 to 255 change; byte 240 only loses 1 (minute 481) and
                    // byte 255 only loses 16 (minute 510).
                    Signature[i] -= modifyNumber;
                }
            }
            return Signature;
        }

        #endregion
    }
}
