/*
 * Supplies the data-access half of an appointment search: the base FullSearch drives the search
 * and calls these overrides to fetch booking summaries, templates, study durations, ordered SPS
 * codes, candidate modalities and resources, and the patient's conflicting appointments. Data
 * comes from the RISDataStore singleton or from the DataSet arguments, which are cast to concrete
 * typed datasets, so passing a different DataSet type makes the cast throw. getSpsCodesByOrder
 * builds on getSpsCodes, getSeriesKey and getStudySeriesRows, and buildConflictingAppointments
 * combines the constructor's conflict list or the patient's future exams with
 * getCurrentlyScheduledAppointments. Modality locations and resource priorities are cached lazily
 * on the instance, so repeated calls with the same keys skip the table scans.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Scheduling.DataModel.Adapters;
using Scheduling.DataModel.SearchDM;
using SchedulingDataModel.DataModel;

using Velneto.RISr2.Datastore;

using VDSMl = Velneto.RISr2.Datastore.WebReference.Modality;
using VDSSS = Velneto.RISr2.Datastore.WebReference.StudySeries;
using Velneto.RISr2.Datastore.WebReference;

using Velneto.RISr2.Configuration;

namespace SchedulingClientAdapter
{
    /// <summary>
    /// Full appointment search backed by the client data store
    /// </summary>
	public class FullSearchClient : FullSearch
	{
        #region Member Variables

        /// <summary>
        /// Null unless the first constructor supplies a list; while null,
        /// buildConflictingAppointments loads the patient's future exams from the store instead.
        /// </summary>
        private List<ScheduleAptItem> mConflictingItems = null;

        #endregion Member Variables

        #region C'Tor

        /// <summary>
        /// Initializes a new instance of the FullSearchClient class
        /// </summary>
        /// <param name="ModalityStudyMap"></param>
        /// <param name="modFacilityMap"></param>
        /// <param name="conflictingItems"></param>
        /// <param name="useStudyModalityPriorities"></param>
        /// <param name="conf"></param>
        public FullSearchClient(Dictionary<decimal, List<decimal>> ModalityStudyMap, Dictionary<decimal, List<decimal>> modFacilityMap, int MinimumStudyDuration, List<ScheduleAptItem> conflictingItems, bool useStudyModalityPriorities, SystemConfiguration conf)
            : base(ModalityStudyMap, modFacilityMap, MinimumStudyDuration, useStudyModalityPriorities, conf)
        {
            // Only the reference is kept here; buildConflictingAppointments copies it into a new
            // list before removing items, so the caller's list is left as it was.
            mConflictingItems = conflictingItems;
            mSearchMaxResults = conf.SearchMaxResults;
            mCalendarSearchInterval = conf.CalendarSearchInterval;
        }

        /// <summary>
        /// Initializes a new instance of the FullSearchClient class
        /// </summary>
        /// <param name="ModalityStudyMap"></param>
        /// <param name="modFacilityMap"></param>
        /// <param name="useStudyModalityPriorities"></param>
        /// <param name="conf"></param>
        public FullSearchClient(Dictionary<decimal, List<decimal>> ModalityStudyMap, Dictionary<decimal, List<decimal>> modFacilityMap, int MinimumStudyDuration, bool useStudyModalityPriorities, SystemConfiguration conf)
            : base(ModalityStudyMap, modFacilityMap, MinimumStudyDuration, useStudyModalityPriorities, conf)
        {
            // mConflictingItems stays null with this constructor, so conflicts always come from
            // the patient's future exams.
            mSearchMaxResults = conf.SearchMaxResults;
        }

        #endregion C'Tor

        #region Protected Methods

        /// <summary>
        /// Retrieves the modality booking usage
        /// </summary>
        /// <param name="SearchStartDate"></param>
        /// <param name="SearchEndDate"></param>
        /// <param name="modalityKeyList"></param>
        /// <returns></returns>
        protected override Dictionary<DateTime, Dictionary<decimal, string>> getModalitySignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> modalityKeyList)
        {
            // The day span uses only the date parts, so a search from Monday 15:00 to Wednesday
            // 09:00 asks for a summary starting Monday covering 2.0 days.
            return RISDataStore.getInstance().LoadSPSBookingSummary(SearchStartDate.Date, (SearchEndDate.Date.Subtract(SearchStartDate.Date)).TotalDays, modalityKeyList);
        }

        /// <summary>
        /// Get the templates corresponding to the given sps key
        /// </summary>
        /// <param name="modalityScheduleGroupSet"></param>
        /// <param name="spsList"></param>
        /// <param name="SchedulingGroupKey"></param>
        /// <param name="CurrModality"></param>
        /// <returns></returns>
        protected override IEnumerable<object> getTemplates(DataSet modalityScheduleGroupSet, string spsList, decimal SchedulingGroupKey, decimal CurrModality)
        {
            // Throws InvalidCastException if the DataSet is not a ModalityScheduleGroup.
            ModalityScheduleGroup msg = (ModalityScheduleGroup)modalityScheduleGroupSet;
            // spsList is pasted into the DataTable.Select filter as written, so it must already be
            // a parenthesised list such as "(12,15)" for the IN clause to parse.
            DataRow[] d = msg.MODALITY_SCHEDULE.Select(msg.MODALITY_SCHEDULE.SPS_CODE_KEYColumn.ColumnName + " IN " + spsList + " and "
                + msg.MODALITY_SCHEDULE.MODALITY_SCHEDULE_GROUP_KEYColumn.ColumnName + " = " + SchedulingGroupKey + " and "
                + msg.MODALITY_SCHEDULE.MODALITY_KEYColumn.ColumnName + " = " + CurrModality);
            // Yields one SCHEDULE_TEMPLATE_KEY per matching schedule row, boxed as object; the
            // projection runs lazily over the selected row array each time it is enumerated.
            return d.Select(a => a[msg.MODALITY_SCHEDULE.SCHEDULE_TEMPLATE_KEYColumn.ColumnName]);
        }

        /// <summary>
        /// Gets the current study duration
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
        protected override int getStudyDuration(decimal sps, string sequence, decimal spsID, decimal modalityKey, decimal MinimumStudyDuration, decimal StudyDurationPercentModifier, DataSet SpsDetail, DataSet SpsCodes, DataSet md)
        {
            // Delegates to SchedulerHelperClient after casting the three DataSets to their typed
            // classes; any argument of another type makes the cast throw.
            return SchedulerHelperClient.GetStudyDuration(sps, sequence, spsID, modalityKey, MinimumStudyDuration, StudyDurationPercentModifier, (Velneto.RISr2.Datastore.WebReference.SPSDetail)SpsDetail, (Velneto.RISr2.Datastore.WebReference.SPSCodes)SpsCodes, (Velneto.RISr2.Datastore.WebReference.ModalityDuration)md);
        }

        /// <summary>
        /// Gets teh sps codes
        /// </summary>
        /// <param name="spsDetailSet"></param>
        /// <returns></returns>
        protected override SPSIdentifier[] getSpsCodes(DataSet spsDetailSet)
        {
            List<SPSIdentifier> spsCodes = new List<SPSIdentifier>();
            SPSDetail spsDetail = (SPSDetail)spsDetailSet;
            foreach (SPSDetail.SPSRow row in spsDetail.SPS)
            {
                // Reading columns of a deleted DataRow throws DeletedRowInaccessibleException, so
                // deleted SPS rows are skipped rather than read.
                if (row.RowState == DataRowState.Deleted) continue;

                // -1 marks an SPS that carries no series sequence number.
                decimal defaultSequenceNumber = -1;
                // Priority is given to the sequence number that comes back from webserver
                if (!row.IsSERIES_SEQUENCE_IDNull())
                {
                    defaultSequenceNumber = row.SERIES_SEQUENCE_ID;
                }
                spsCodes.Add(new SPSIdentifier(row.SPS_ID, row.SPS_CODE_KEY, defaultSequenceNumber));
            }
            return spsCodes.ToArray();
        }

        /// <summary>
        /// Returns the requested SPS identifiers in study series order when the exam has a series
        /// key, otherwise in getSpsCodes order. Example: series items 1:A, 2:B, 3:C and requested
        /// codes C, A, D give sorted A, B, C, then B is removed as not requested, leaving A, C, and
        /// D is appended, giving A, C, D; each code is then paired with an identifier carrying its
        /// SPS_ID and sequence number.
        /// </summary>
        protected override SPSIdentifier[] getSpsCodesByOrder(DataSet spsDetailSet, DataRow[] studySeriesRows)
        {
            List<decimal> sortedSeriesCodes;
            SPSDetail spsDetail = (SPSDetail)spsDetailSet;
            decimal seriesKey = getSeriesKey(spsDetail);
            List<SPSIdentifier> spsCodeKeysIdentifiers = getSpsCodes(spsDetailSet).ToList();
            // Lazy projection over the list built above; it is re-enumerated by each later Where,
            // which is fine because that list is not changed.
            IEnumerable<decimal> spsCodes = spsCodeKeysIdentifiers.Select(identifier => identifier.SPS_CODE_KEY);
            // An exam spsDetailSet either has study series or sps codes to retrieved valid resources
            if (seriesKey == -1)
                return spsCodeKeysIdentifiers.ToArray();

            // Sort the SPS codes according to the study series sequence
            //
            DataRow[] studySeriesItems = getStudySeriesRows(spsDetailSet);
            // Rows already arrive sorted by SEQUENCE_ID from getStudySeriesRows; OrderBy is
            // stable, so equal sequence numbers keep their table order.
            sortedSeriesCodes = studySeriesItems.OrderBy(row => ((StudySeries.STUDY_SERIES_ITEMRow)row).SEQUENCE_ID).Select(row => ((StudySeries.STUDY_SERIES_ITEMRow)row).SPS_CODE_KEY).ToList();
            // Remove the sps codes that are not in the requested series (accession item)
            decimal[] sortedRemoveSeriesCodes = sortedSeriesCodes.Where(sps => !spsCodes.Contains(sps)).ToArray();
            // sortedRemoveSeriesCodes holds one entry per occurrence, and List.Remove deletes only
            // the first match each time, so every occurrence of an unrequested code is removed.
            foreach (decimal code in sortedRemoveSeriesCodes)
                sortedSeriesCodes.Remove(code);
            // Add the sps codes that are not in the sorted list
            IEnumerable<decimal> codes = spsCodes.Where(sps => !sortedSeriesCodes.Contains(sps));
            // Requested codes that the series does not list go after the series-ordered codes, in
            // their request order.
            sortedSeriesCodes.AddRange(codes);

            List<SPSIdentifier> spIdentifiers = new List<SPSIdentifier>();
            foreach (decimal sortedCode in sortedSeriesCodes)
            {
                // Add the sps codes paired with their sequence number
                foreach (var codeAndSequence in spsCodeKeysIdentifiers.Where(sps => sps.SPS_CODE_KEY == sortedCode).Select(sps => new { sps.SPS_ID, sps.SPS_SERIES_SEQUENCE_ID }))
                {
                    // A code listed twice in the series is visited twice; the Contains test plus
                    // break makes the second visit take the next identifier with that code rather
                    // than repeat the first, with equality defined by SPSIdentifier.
                    SPSIdentifier identifier = new SPSIdentifier(codeAndSequence.SPS_ID, sortedCode, codeAndSequence.SPS_SERIES_SEQUENCE_ID);
                    if (!spIdentifiers.Contains(identifier))
                    {
                        spIdentifiers.Add(identifier);
                        break;
                    }
                }
            }
            return spIdentifiers.ToArray();
        }

        /// <summary>
        /// Gets the appointments currently scheduled
        /// </summary>
        /// <returns></returns>
        protected override List<ScheduleAptItem> getCurrentlyScheduledAppointments()
        {
            // Appointments held on the client side; the result may be null, which
            // buildConflictingAppointments checks before using it.
            return RISDataStore.getInstance().CurrentlyScheduledAppointments;
        }

        /// <summary>
        /// Gets study series rows
        /// </summary>
        /// <param name="spsDetailSet"></param>
        /// <returns></returns>
        protected override DataRow[] getStudySeriesRows(DataSet spsDetailSet)
        {
            // The new instance serves only to supply DataSetName as the lookup-table name; it is
            // replaced by the store's cached table on the next line.
            VDSSS studySeries = new VDSSS();
            studySeries = (VDSSS)RISDataStore.getInstance().getLookupTable(studySeries.DataSetName);
            decimal seriesKey = getSeriesKey((SPSDetail)spsDetailSet);
            // An exam spsDetailSet either has study series or sps codes to retrieved valid resources
            if (seriesKey == -1)        
                return null;
            // studySeriesKey(e.g. "NECK AORTA") - key for list of sps codes (e.g. CT000385: CT CTA NECK SOFT TISSUES,....)
            return studySeries.STUDY_SERIES_ITEM.Select(studySeries.STUDY_SERIES_ITEM.STUDY_SERIES_KEYColumn.ColumnName + "=" + seriesKey.ToString(), studySeries.STUDY_SERIES_ITEM.SEQUENCE_IDColumn.ColumnName).ToArray();
        }

        /// <summary>
        /// Gets the exam'series
        /// </summary>
        /// <param name="spsDetailSet"></param>
        /// <returns></returns>
        protected override DataSet getStudySeries(DataSet spsDetailSet)
        {
            // spsDetailSet is not used; the whole study series lookup table is returned regardless
            // of the exam.
            VDSSS studySeries = new VDSSS();
            studySeries = (VDSSS)RISDataStore.getInstance().getLookupTable(studySeries.DataSetName);
            return studySeries;
        }

        /// <summary>
        /// Same scan as getSeriesKey but reports only whether any non-deleted requested procedure
        /// row has a series key.
        /// </summary>
        protected override bool containsSeries(DataSet spsDetailSet)
        {
            SPSDetail spsDetail = (SPSDetail)spsDetailSet;
            foreach (SPSDetail.REQUESTED_PROCEDURERow row in spsDetail.REQUESTED_PROCEDURE)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                if (!row.IsSTUDY_SERIES_KEYNull()) return true;
            }
            return false;
        }

        /// <summary>
        /// The first non-deleted requested procedure row with a series key decides the result; -1
        /// is returned when none has one, and callers test for that sentinel.
        /// </summary>
        protected decimal getSeriesKey(SPSDetail spsDetail)
        {
            foreach (SPSDetail.REQUESTED_PROCEDURERow row in spsDetail.REQUESTED_PROCEDURE)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                if (!row.IsSTUDY_SERIES_KEYNull()) return row.STUDY_SERIES_KEY;
            }
            return -1;
        }

        /// <summary>
        /// Modifies ceratain parameters by retrieved series
        /// </summary>
        /// <param name="studySeriesRows">series rows.</param>
        /// <param name="SearchStartDate"></param>
        /// <param name="SearchEndDate"></param>        
        /// <param name="seriesKey">exam series that we want to retrieve.</param>
        /// <param name="seriesSequenceNumber">exam series sequence within the series that we are retrieving.</param>
        /// <param name="scheduleOnWorkDaysOnly"></param>
        protected override void ModifySearchParametersBySeries(DataRow[] studySeriesRows, List<ScheduleAptItem> scheduledAppointments, decimal SPScode,
            decimal duration, ref DateTime SearchStartDate, ref DateTime SearchEndDate, ref decimal seriesKey, ref decimal seriesSequenceNumber, ref bool scheduleOnWorkDaysOnly)
        {
            // If the seriesKey has a value, the procedure is to be based on an operational protocol.
            if (studySeriesRows == null || studySeriesRows.Length == 0)
                return;
            // Any series resets the work-day restriction; it is set again below only when the row
            // for this sequence asks for it.
            scheduleOnWorkDaysOnly = false;
            // All rows share one key because getStudySeriesRows filters on it, so the first row is
            // enough.
            seriesKey = ((StudySeries.STUDY_SERIES_ITEMRow)studySeriesRows[0]).STUDY_SERIES_KEY;
            // The first step of a series, or a patient with nothing booked yet, keeps the caller's
            // search window unchanged.
            if (seriesSequenceNumber == 1 || scheduledAppointments.Count == 0)
                return;
            // now factor in earliest/latestfor the selected sequence #
            DateTime startTime = scheduledAppointments[0].StartTime;
            // C# lambdas cannot capture ref parameters, so the sequence number is copied to a
            // local for the Where below.
            decimal sequenceID = seriesSequenceNumber;
            var values = studySeriesRows.Cast<StudySeries.STUDY_SERIES_ITEMRow>().Where(row => row.SEQUENCE_ID == sequenceID).Select(row => new { row.MINIMUM_MINUTES_BEFORE, row.MAXIMUM_MINUTES_AFTER, row.ONLY_ON_NORMAL_WORK_DAY});
            if(values.Count()>0)
            {
                // Single throws if the series has more than one item with this SEQUENCE_ID.
                var a = values.Single();
                if (a.ONLY_ON_NORMAL_WORK_DAY.Contains('Y'))
                    scheduleOnWorkDaysOnly = true;
                // Latest end time among the appointments already scheduled for this search.
                DateTime patientCurrentEnd = scheduledAppointments.Select(appointment => appointment.EndTime).Max();
                // Example: first listed appointment at 09:00 with MINIMUM_MINUTES_BEFORE 60 gives
                // 10:00; if the patient's latest booking ends at 10:30, the start moves to 10:30
                // so the new exam cannot overlap.
                DateTime newStartDate = startTime + TimeSpan.FromMinutes((double)a.MINIMUM_MINUTES_BEFORE);
                if (patientCurrentEnd > newStartDate)
                    newStartDate = patientCurrentEnd;
                DateTime newEndDate;
                // A MAXIMUM_MINUTES_AFTER of 0 means no upper bound and keeps the caller's end;
                // otherwise 240 after a 09:00 start gives an end of 13:00.
                if (a.MAXIMUM_MINUTES_AFTER == 0)
                    newEndDate = SearchEndDate;
                else
                    newEndDate = startTime + TimeSpan.FromMinutes((double)a.MAXIMUM_MINUTES_AFTER);
                // Both ref dates are rewritten only when a series item for this sequence exists;
                // otherwise they keep the caller's values.
                SearchStartDate = newStartDate;
                SearchEndDate = newEndDate;
            }
        }

        /// <summary>
        /// The conflicting appointments are provided by the upper layers of the system, otherwise the patient's future exams are used
        /// </summary>
        /// <param name="patientKey"></param>
        /// <returns></returns>
        protected override List<ScheduleAptItem> buildConflictingAppointments(decimal patientKey)
        {
            List<ScheduleAptItem> listConflictItems = new List<ScheduleAptItem>();
            // The appointment conflict check is ran by the upper layers of the system. Furthermore, for the purposes of the upper layers, we can base our
            // appointment checks on START DATETIME only.
            if (mConflictingItems != null)
                listConflictItems = new List<ScheduleAptItem>(mConflictingItems);
            else
            {
                // Requires the store instance to be a ServiceWse; any other implementation makes
                // this cast throw.
                PatientFutureExams patientFutureExams = ((ServiceWse)RISDataStore.getInstance()).getPatientsFutureExams(patientKey);
                List<string> cancelledStatusKeys = mConf.CancelledStatusKeys;
                foreach (DataRow value in patientFutureExams.PATIENT_FUTURE_EXAMS.Select())
                {
                    PatientFutureExams.PATIENT_FUTURE_EXAMSRow futureExamsRow = (PatientFutureExams.PATIENT_FUTURE_EXAMSRow)value;
                    // Status keys are compared as strings, so the configured cancelled keys must
                    // match STATUS_KEY's ToString form.
                    if (cancelledStatusKeys.Contains(futureExamsRow.STATUS_KEY.ToString()))
                        continue;
                    DateTime startTime = futureExamsRow.START_DATETIME;
                    decimal duration = futureExamsRow.DURATION;
                    // Only start time and duration are filled in; the int cast drops any
                    // fractional part of DURATION.
                    listConflictItems.Add(new ScheduleAptItem(startTime, (int)duration, "", -1, -1, 0));
                }
            }
            List<ScheduleAptItem> clientScheduledItems = getCurrentlyScheduledAppointments();
            if (clientScheduledItems != null)
            {
                foreach (ScheduleAptItem appointment in clientScheduledItems)
                {
                    // The conflicting items are items DB knows about, as the items change before we get a chance to serialize them we use CLIENT items in order to remove conflicts
                    listConflictItems.RemoveAll(item => item.StartTime == appointment.StartTime && item.Duration == appointment.Duration);
                }
            }
            return listConflictItems;
        }

        /// <summary>
        /// Factory method to create ModalityTemplateAdapter 
        /// </summary>
        /// <returns>ModalityTemplateAdapter</returns>
        protected override ModalityTemplateAdapter getModalityTemplateAdapter()
        {
            // The base search obtains its modality template adapter here, so it reads templates
            // through the client-side implementation.
            return new ModalityTemplateClientAdapter();
        }

        /// <summary>
        /// Factory method to create ResourceTemplateAdapter 
        /// </summary>
        /// <returns>ResourceTemplateAdapter</returns>
        protected override ResourceTemplateAdapter getResourceTemplateAdapter()
        {
            // Same as above for resource templates.
            return new ResourceTemplateClientAdapter();
        }

        /// <summary>
        /// Retrieves resource signature
        /// </summary>
        /// <param name="SearchStartDate">The start of search range</param>
        /// <param name="SearchEndDate">The end of search range</param>
        /// <param name="requiredResources">list of resources.</param>
        /// <returns></returns>
        protected override Dictionary<DateTime, Dictionary<decimal, string>> getResourceSignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> requiredResources)
        {
            // An empty resource list skips the remote call and yields an empty summary.
            if (requiredResources.Count == 0)
                return new Dictionary<DateTime, Dictionary<decimal, string>>();

            // Uses the same date-only day span as getModalitySignature.
            return RISDataStore.getInstance().LoadResourceBookingSummary(SearchStartDate.Date, (SearchEndDate.Date.Subtract(SearchStartDate.Date)).TotalDays, requiredResources); // far more efficent, remote call
        }

        /// <summary>
        /// Gets modality locations
        /// </summary>
        /// <param name="modalities"></param>
        /// <param name="modalitySet"></param>
        /// <returns></returns>
        protected override Dictionary<decimal, decimal?> GetModalitiesResourceLocations(decimal[] modalities, DataSet modalitySet)
        {
            // The cache lives for the instance and is keyed only by modality key, so later calls
            // get cached values even if they pass a different modalitySet.
            if (ModalityLocationCache == null)
                ModalityLocationCache = new Dictionary<decimal, decimal?>();
            VDSMl modalityDS = (VDSMl)modalitySet;
            Dictionary<decimal, decimal?> modalityKeyToResourceLocationList = new Dictionary<decimal, decimal?>();
            foreach (decimal modalityKey in modalities)
            {
                // Null locations are cached too; ContainsKey tells a cached null apart from a
                // modality not yet looked up.
                if (ModalityLocationCache.ContainsKey(modalityKey))
                {
                    modalityKeyToResourceLocationList[modalityKey] = ModalityLocationCache[modalityKey];
                    continue;
                }
                // Indexing [0] throws when the modality key has no row in the table.
                VDSMl.MODALITYRow currentRow = (modalityDS.MODALITY.Select(String.Format("{0} = {1}", modalityDS.MODALITY.MODALITY_KEYColumn.ColumnName, modalityKey)) as VDSMl.MODALITYRow[])[0];
                if (!currentRow.IsRESOURCE_LOCATION_KEYNull())
                {
                    ModalityLocationCache[modalityKey] = currentRow.RESOURCE_LOCATION_KEY;
                    modalityKeyToResourceLocationList[modalityKey] = currentRow.RESOURCE_LOCATION_KEY;
                }
                else
                {
                    ModalityLocationCache[modalityKey] = null;
                    modalityKeyToResourceLocationList[modalityKey] = null;
                }
            }
            return modalityKeyToResourceLocationList;
        }

        protected override decimal getModalityResourceLocation(decimal modalityKey, DataSet modalitySet)
        {
            // -1 is returned when the modality has no row or no location; unlike
            // GetModalitiesResourceLocations this neither throws on a missing row nor caches.
            decimal modalityResourceLocation = -1;
            VDSMl modalityDS = (VDSMl)modalitySet;
            DataRow[] rows = modalityDS.MODALITY.Select(modalityDS.MODALITY.MODALITY_KEYColumn.ColumnName + "=" + modalityKey);
            if (rows != null && rows.Count() > 0)
                if (!((VDSMl.MODALITYRow)rows[0]).IsRESOURCE_LOCATION_KEYNull())
                {
                    modalityResourceLocation = ((VDSMl.MODALITYRow)rows[0]).RESOURCE_LOCATION_KEY;
                }
            return modalityResourceLocation;
        }
        
        protected override int getSPSPreparationTime(decimal spsCodeKey, DataSet spsCodeDS)
        {
            // MODALITY.DURATION is defined as the total modality time (prep+study+clean)
            SPSCodes spsCodes = spsCodeDS as SPSCodes;
            int minutes = 0;
            // Lookup by primary key; a missing code or a null PREPARATION_TIME yields 0 minutes.
            SPSCodes.SPS_CODERow spsCodeRow = spsCodes.SPS_CODE.FindBySPS_CODE_KEY(spsCodeKey);
            if(spsCodeRow != null && !spsCodeRow.IsPREPARATION_TIMENull())
            {
                minutes = spsCodeRow.IsPREPARATION_TIMENull() ? 0 : (int)spsCodeRow.PREPARATION_TIME;
            }
            return minutes;
        }

        /// <summary>
        /// Retrieves resources to remove
        /// </summary>
        /// <param name="modalityResourceLocation">resource location of the modality.</param>
        /// <param name="spsCodeKey">the procedure.</param>
        /// <param name="personKeyList">list of resources.</param>
        /// <param name="resourceScheduleSet"></param>
        /// <param name="resourceLocation"></param>
        /// <param name="resourceScheduleForResourcesToDelete"></param>
        /// <returns></returns>
        protected override List<decimal> getPersonKeysToDelete(decimal modalityResourceLocation, decimal spsCodeKey, List<decimal> personKeyList, DataSet resourceScheduleSet, DataSet resourceLocation, DataView resourceScheduleForResourcesToDelete)
        {
            List<decimal> personalResourcesSet = new List<decimal>();
            ResourceSchedule resourceSchedule = (ResourceSchedule)resourceScheduleSet;
            ResourceLocations resourceLocations = (ResourceLocations)resourceLocation;
            foreach (decimal pkey in personKeyList)
            {

                // DataView.FindRows matches against the view's sort keys, so
                // resourceScheduleForResourcesToDelete must be sorted by person key then SPS code
                // key, in that order.
                DataRowView[] resourcesForResourceKey = resourceScheduleForResourcesToDelete.FindRows(new object[] { pkey, spsCodeKey });

                // With a modality location, a person is kept if any of their schedule rows for
                // this code has no location or the modality's location; e.g. rows at locations 3
                // and 5 for a modality at 4 put the person on the delete list.
                if (modalityResourceLocation != -1)
                {
                    IEnumerable<DataRowView> resourceRow = resourcesForResourceKey.Where(x => ((ResourceSchedule.RESOURCE_SCHEDULERow)x.Row).IsRESOURCE_LOCATION_KEYNull() || (((ResourceSchedule.RESOURCE_SCHEDULERow)x.Row).RESOURCE_LOCATION_KEY == modalityResourceLocation));
                    if (resourceRow.Count() == 0)
                    {
                        personalResourcesSet.Add(pkey);
                    }
                    // if it is not found in associate, it needs to be deleted
                }
                else
                {
                    // Without a modality location, only location-less schedule rows keep a person.
                    IEnumerable<DataRowView> resourceRow = resourcesForResourceKey.Where(x => ((ResourceSchedule.RESOURCE_SCHEDULERow)x.Row).IsRESOURCE_LOCATION_KEYNull());
                    if (resourceRow.Count() == 0)
                    {
                        personalResourcesSet.Add(pkey);
                    }
                }
            }
            return personalResourcesSet;
        }

        /// <summary>
        /// Gets modalities
        /// </summary>
        /// <param name="schedulingGroupKey"></param>
        /// <param name="modalities"></param>
        /// <param name="spsCodeKey"></param>
        /// <param name="modalityScheduleGroupSet"></param>
        /// <returns></returns>
        protected override ModalityIdentifier[] GetModalities(decimal schedulingGroupKey, decimal[] modalities, decimal spsCodeKey, DataSet modalityScheduleGroupSet)
        {
            ModalityScheduleGroup.MODALITY_SCHEDULERow[] rows = null;
            // No candidate modalities means no identifiers, without touching the dataset.
            if (modalities == null || modalities.Length == 0)
            {
                return new ModalityIdentifier[] { };
            }
            else
            {
                ModalityScheduleGroup modalityScheduleGroup = (ModalityScheduleGroup)modalityScheduleGroupSet;
                // Builds an IN list such as "(3,7)" from the modality keys.
                string modalityFilter = "(" + string.Join(",", modalities.Select(d => d.ToString()).ToArray()) + ")";
                // Rows with PRIORITY -1 are excluded unless IncludeManualOnlyModalities is true.
                string appendIncludeManual = this.IncludeManualOnlyModalities ? @" " : @" and " + modalityScheduleGroup.MODALITY_SCHEDULE.PRIORITYColumn.ColumnName + @" <> " + -1;
                rows = (ModalityScheduleGroup.MODALITY_SCHEDULERow[])modalityScheduleGroup.MODALITY_SCHEDULE.Select(modalityScheduleGroup.MODALITY_SCHEDULE.SPS_CODE_KEYColumn.ColumnName + @" = " + spsCodeKey + @" and "
                 + modalityScheduleGroup.MODALITY_SCHEDULE.MODALITY_SCHEDULE_GROUP_KEYColumn.ColumnName + @" = " + schedulingGroupKey + @" and "
                 + modalityScheduleGroup.MODALITY_SCHEDULE.MODALITY_KEYColumn.ColumnName + @" in " + modalityFilter + appendIncludeManual);
                // One identifier per matching schedule row, in table order, with PRIORITY
                // truncated to int.
                ModalityIdentifier[] modalityIdentifiers = rows.Select(row => new ModalityIdentifier { Key = row.MODALITY_KEY, Priority = (int)row.PRIORITY }).ToArray();
                return modalityIdentifiers;
            }
        }

        /// <summary>
        /// Finds modalities that have a schedule row for every requested code, scores each by its
        /// summed priority and groups them by score, lowest first. Example: codes A, B; modality 5
        /// with priorities 1 and 2 scores 3, modality 8 with 2 and 1 scores 3, modality 9 with only
        /// A is dropped; the result is one group [[5,5],[8,8]], each array repeating the key once
        /// per requested identifier.
        /// </summary>
        protected override List<List<decimal[]>> GetSortedSharedModalities(List<List<decimal>> facilityList, SPSIdentifier[] spsCodes, decimal SchedulingGroupKey, DataSet modalityScheduleGroupSet)
        {
            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug("FullSearchClient GetSortedSharedModalities");
            List<List<decimal[]>> modalityKeyLists = new List<List<decimal[]>>();
            ModalityScheduleGroup modalityScheduleGroup = (ModalityScheduleGroup)modalityScheduleGroupSet;
            decimal[] spsCodesKeys = spsCodes.Select(val => val.SPS_CODE_KEY).ToArray();
            ModalityScheduleGroup.MODALITY_SCHEDULERow[] tempModalityScheduleRows = (ModalityScheduleGroup.MODALITY_SCHEDULERow[])modalityScheduleGroup.MODALITY_SCHEDULE.Select(modalityScheduleGroup.MODALITY_SCHEDULE.MODALITY_SCHEDULE_GROUP_KEYColumn.ColumnName + @"=" + SchedulingGroupKey);
            // Facility lists are flattened in order; a modality listed under two facilities is
            // tested, and can be added, twice.
            List<decimal> orderedModalityKeys = facilityList.SelectMany(i => i).ToList();
            List<Tuple<decimal, int>> priorityList = new List<Tuple<decimal, int>>();
            //
            // Finds all the modalities that have the require sps codes (studies)
            //
            foreach (decimal modality in orderedModalityKeys)
            {
                List<ModalityScheduleGroup.MODALITY_SCHEDULERow> modalityScheduleRows;
                if (IncludeManualOnlyModalities)
                {
                    modalityScheduleRows = tempModalityScheduleRows.Where(row => spsCodesKeys.Contains(row.SPS_CODE_KEY) && modality == row.MODALITY_KEY).ToList();
                }
                else
                {
                    // Without manual-only modalities, PRIORITY -1 rows do not count toward the
                    // code match below.
                    modalityScheduleRows = tempModalityScheduleRows.Where(row => spsCodesKeys.Contains(row.SPS_CODE_KEY) && modality == row.MODALITY_KEY && row.PRIORITY != -1).ToList();
                }
                // A modality qualifies only when it has a matching row for every distinct
                // requested code.
                if (modalityScheduleRows.Count == spsCodesKeys.Distinct().Count())
                {
                    priorityList.Add(new Tuple<decimal, int>(modality, (int)(modalityScheduleRows.Select(row => row.PRIORITY).Sum())));
                }
            }
            IEnumerable<IGrouping<int, Tuple<decimal, int>>> groupedSortedModalities = priorityList.GroupBy(a => a.Item2);
            // GroupBy keeps first-seen order within each group, so ties keep facility order while
            // groups run from lowest summed priority up.
            groupedSortedModalities = groupedSortedModalities.OrderBy(a => a.Key).ToList();

            if (log4netLogger.IsDebugEnabled)
            {
                // Debug output failures are logged and swallowed so logging cannot stop the
                // search.
                try
                {
                    log4netLogger.Debug("FullSearchClient GetSortedSharedModalities, groupedModalities:");
                    foreach (IGrouping<int, Tuple<decimal, int>> group in groupedSortedModalities)
                    {
                        string m = String.Join(", ", group.Select(m2 => m2.Item1));
                        log4netLogger.Debug(String.Format("FullSearchClient GetSortedSharedModalities, group priority = {0}, modalities = {1}", group.Key, m));
                    }
                }
                catch (Exception ex)
                {
                    log4netLogger.Error("FullSearchClient GetSortedSharedModalities Error", ex);
                }
            }

            foreach (IGrouping<int, Tuple<decimal, int>> group in groupedSortedModalities)
            {
                // Each array length equals spsCodes.Count(), duplicates included, so it lines up
                // one modality key per requested SPS identifier.
                modalityKeyLists.Add(group.Select(modality => Enumerable.Repeat(modality.Item1, spsCodes.Count()).ToArray()).ToList());
            }
            return modalityKeyLists;
        }

        protected override decimal[] FilterManualOnly(decimal[] modalities, decimal spsCode, DataSet modalityScheduleGroupSet, decimal SchedulingGroupKey)
        {
            ModalityScheduleGroup modalityScheduleGroup = (ModalityScheduleGroup)modalityScheduleGroupSet;
            ModalityScheduleGroup.MODALITY_SCHEDULERow[] tempModalityScheduleRows = (ModalityScheduleGroup.MODALITY_SCHEDULERow[])modalityScheduleGroup.MODALITY_SCHEDULE.Select(modalityScheduleGroup.MODALITY_SCHEDULE.MODALITY_SCHEDULE_GROUP_KEYColumn.ColumnName + @"=" + SchedulingGroupKey);
            // Keeps modalities that have a row for this code in the group with PRIORITY other than
            // -1; output follows table row order, and a modality with several such rows appears
            // more than once.
            decimal[] filteredModalities = tempModalityScheduleRows.Where(row => row.SPS_CODE_KEY == spsCode && modalities.Contains(row.MODALITY_KEY) && row.PRIORITY != -1).Select(row => row.MODALITY_KEY).ToArray();
            return filteredModalities;
        }

        /// <summary>
        /// Get modality by the given modality key
        /// </summary>
        /// <param name="modalitySet"></param>
        /// <param name="modalityKey"></param>
        /// <returns></returns>
        protected override String GetModalityName(decimal modalityKey, DataSet modalitySet)
        {
            VDSMl modalityDS = (VDSMl)modalitySet;
            // Indexing rows[0] throws when the modality key has no row; the returned name is the
            // CODE column.
            DataRow[] rows = modalityDS.MODALITY.Select(modalityDS.MODALITY.MODALITY_KEYColumn.ColumnName + "=" + modalityKey);
            VDSMl.MODALITYRow modalityRow = (VDSMl.MODALITYRow)rows[0];
            return modalityRow.CODE;
        }

        /// <summary>
        /// Retrieves resources
        /// </summary>
        /// <param name="spsCodeKey">the procedure that the current resource gets priorities for.</param>
        /// <param name="personKeys">the number of resources in each resource group.</param>
        /// <param name="resourceScheduleDS"></param>
        /// <returns></returns>
        protected override ResourceIdentifier[] GetResourcePriorities(decimal spsCodeKey, List<decimal> personKeys, DataSet resourceScheduleDS, decimal modalityResourceLocation)
        {
            // Logged as an error and reported as null; callers must treat null as no usable
            // priorities.
            if (personKeys == null || personKeys.Count == 0)
            {
                if (log4netLogger.IsErrorEnabled) log4netLogger.Error("FullSearch CreateResourcesCombinations() personKeys list is null empty");
                return null;
            }
            
            if (log4netLogger.IsDebugEnabled) log4netLogger.Debug(String.Format("FullSearch CreateResourcesCombinations() spsCodeKey = {0}, personKeys = {1}, modalityResourceLocation = {2}", spsCodeKey, String.Join(", ", personKeys), modalityResourceLocation)); 

            if (ResourcePrioritiesCache == null)
            {
                ResourcePrioritiesCache = new Dictionary<string, ResourceIdentifier[]>();
            }

            // Example key: code 12, location 4, persons [7, 9] gives "12 | 4 | 7|9"; the same
            // persons in another order, [9, 7], form a different key and miss the cache.
            string personKeysAsString = String.Join("|", personKeys);

            string cacheKey = String.Format("{0} | {1} | {2}", spsCodeKey, modalityResourceLocation, personKeysAsString);
            
            if (ResourcePrioritiesCache.ContainsKey(cacheKey))
            {
                // A new array is returned so changes the caller makes to array slots do not alter
                // the cached one.
                ResourceIdentifier[] cachedPriorities = new ResourceIdentifier[ResourcePrioritiesCache[cacheKey].Length];
                Array.Copy(ResourcePrioritiesCache[cacheKey], cachedPriorities, ResourcePrioritiesCache[cacheKey].Length);
                return cachedPriorities;
            }

            ResourceSchedule resSched = resourceScheduleDS as ResourceSchedule;
            ResourceSchedule.RESOURCE_SCHEDULERow[] resourcesRows = null;
            // With a modality location, rows without a location or at that location count; without
            // one, only location-less rows count.
            if (modalityResourceLocation != -1)
            {
                resourcesRows = resSched.RESOURCE_SCHEDULE.Cast<ResourceSchedule.RESOURCE_SCHEDULERow>().Where(row => (row.SPS_CODE_KEY == spsCodeKey) && personKeys.Contains(row.RESOURCE_PERSON_KEY) && (row.IsRESOURCE_LOCATION_KEYNull() || (!row.IsRESOURCE_LOCATION_KEYNull() && row.RESOURCE_LOCATION_KEY == modalityResourceLocation))).ToArray();
            }
            else
            {
                resourcesRows = resSched.RESOURCE_SCHEDULE.Cast<ResourceSchedule.RESOURCE_SCHEDULERow>().Where(row => row.SPS_CODE_KEY == spsCodeKey && personKeys.Contains(row.RESOURCE_PERSON_KEY) && (row.IsRESOURCE_LOCATION_KEYNull())).ToArray();
            }

            ResourceIdentifier[] resourceIdentifiersArr = resourcesRows.Select(row =>
                new ResourceIdentifier
                {
                    Key = row.RESOURCE_PERSON_KEY,
                    Priority = (int)row.PRIORITY,
                    ResourceLocationKey = row.IsRESOURCE_LOCATION_KEYNull() ? (decimal?)null : row.RESOURCE_LOCATION_KEY
                }).ToArray();

            // Default action to be taken in case resource priorities are missing
            if (resourceIdentifiersArr.Length != personKeys.Count)
            {
                if (log4netLogger.IsErrorEnabled) log4netLogger.Error("FullSearch CreateResourcesCombinations() could not find priorities for all the validated resources");
                return null;
            }

            // Only complete results are cached, so a failed lookup is repeated on the next call
            // with the same key.
            ResourcePrioritiesCache[cacheKey] = resourceIdentifiersArr;
            return resourceIdentifiersArr;
        }
		#endregion protected methods
	}
}
