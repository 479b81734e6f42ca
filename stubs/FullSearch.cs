// Stand-in for the base class of the scheduling search engine. The engine is not part of this
// code and is not rebuilt here: this class only keeps what it is given and declares the hooks
// that FullSearchClient fills in. It runs no search of its own.
using System;
using System.Collections.Generic;
using System.Data;
using log4net;
using Velneto.RISr2.Configuration;
using SchedulingDataModel.DataModel;
using Scheduling.DataModel.SearchDM;

namespace Scheduling.DataModel.Adapters
{
    public abstract class FullSearch
    {
        protected static readonly ILog log4netLogger = LogManager.GetLogger(typeof(FullSearch));

        protected SystemConfiguration mConf;
        protected int mSearchMaxResults;
        protected int mCalendarSearchInterval;
        protected int mMinimumStudyDuration;
        protected bool mUseStudyModalityPriorities;
        protected Dictionary<string, ResourceIdentifier[]> ResourcePrioritiesCache;
        protected Dictionary<decimal, decimal?> ModalityLocationCache;

        protected FullSearch(Dictionary<decimal, List<decimal>> modalityStudyMap, Dictionary<decimal, List<decimal>> modFacilityMap, int minimumStudyDuration, bool useStudyModalityPriorities, SystemConfiguration conf)
        {
            ModalityStudyMap = modalityStudyMap;
            ModFacilityMap = modFacilityMap;
            mMinimumStudyDuration = minimumStudyDuration;
            mUseStudyModalityPriorities = useStudyModalityPriorities;
            mConf = conf;
        }

        /// <summary>
        /// Each modality with the SPS codes it can perform.
        /// </summary>
        public Dictionary<decimal, List<decimal>> ModalityStudyMap { get; }

        /// <summary>
        /// Each facility with its candidate modalities.
        /// </summary>
        public Dictionary<decimal, List<decimal>> ModFacilityMap { get; }

        public bool IncludeManualOnlyModalities { get; set; }

        protected abstract Dictionary<DateTime, Dictionary<decimal, string>> getModalitySignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> modalityKeyList);
        protected abstract IEnumerable<object> getTemplates(DataSet modalityScheduleGroupSet, string spsList, decimal SchedulingGroupKey, decimal CurrModality);
        protected abstract int getStudyDuration(decimal sps, string sequence, decimal spsID, decimal modalityKey, decimal MinimumStudyDuration, decimal StudyDurationPercentModifier, DataSet SpsDetail, DataSet SpsCodes, DataSet md);
        protected abstract SPSIdentifier[] getSpsCodes(DataSet spsDetailSet);
        protected abstract SPSIdentifier[] getSpsCodesByOrder(DataSet spsDetailSet, DataRow[] studySeriesRows);
        protected abstract List<ScheduleAptItem> getCurrentlyScheduledAppointments();
        protected abstract DataRow[] getStudySeriesRows(DataSet spsDetailSet);
        protected abstract DataSet getStudySeries(DataSet spsDetailSet);
        protected abstract bool containsSeries(DataSet spsDetailSet);
        protected abstract void ModifySearchParametersBySeries(DataRow[] studySeriesRows, List<ScheduleAptItem> scheduledAppointments, decimal SPScode,
            decimal duration, ref DateTime SearchStartDate, ref DateTime SearchEndDate, ref decimal seriesKey, ref decimal seriesSequenceNumber, ref bool scheduleOnWorkDaysOnly);
        protected abstract List<ScheduleAptItem> buildConflictingAppointments(decimal patientKey);
        protected abstract ModalityTemplateAdapter getModalityTemplateAdapter();
        protected abstract ResourceTemplateAdapter getResourceTemplateAdapter();
        protected abstract Dictionary<DateTime, Dictionary<decimal, string>> getResourceSignature(DateTime SearchStartDate, DateTime SearchEndDate, List<decimal> requiredResources);
        protected abstract Dictionary<decimal, decimal?> GetModalitiesResourceLocations(decimal[] modalities, DataSet modalitySet);
        protected abstract decimal getModalityResourceLocation(decimal modalityKey, DataSet modalitySet);
        protected abstract int getSPSPreparationTime(decimal spsCodeKey, DataSet spsCodeDS);
        protected abstract List<decimal> getPersonKeysToDelete(decimal modalityResourceLocation, decimal spsCodeKey, List<decimal> personKeyList, DataSet resourceScheduleSet, DataSet resourceLocation, DataView resourceScheduleForResourcesToDelete);
        protected abstract ModalityIdentifier[] GetModalities(decimal schedulingGroupKey, decimal[] modalities, decimal spsCodeKey, DataSet modalityScheduleGroupSet);
        protected abstract List<List<decimal[]>> GetSortedSharedModalities(List<List<decimal>> facilityList, SPSIdentifier[] spsCodes, decimal SchedulingGroupKey, DataSet modalityScheduleGroupSet);
        protected abstract decimal[] FilterManualOnly(decimal[] modalities, decimal spsCode, DataSet modalityScheduleGroupSet, decimal SchedulingGroupKey);
        protected abstract String GetModalityName(decimal modalityKey, DataSet modalitySet);
        protected abstract ResourceIdentifier[] GetResourcePriorities(decimal spsCodeKey, List<decimal> personKeys, DataSet resourceScheduleDS, decimal modalityResourceLocation);
    }
}
