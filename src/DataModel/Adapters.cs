/*
 * Declares the adapter contracts a scheduling search works through. The two template adapters each
 * turn a date range, the lookup sets in SearchDataSets and a per-day booking-signature dictionary
 * into an availability record (ModalityTemplateDM or ResourceTemplateDM). FullSearchAdapter builds
 * the FullSearch state for a set of procedure codes. The signature dictionaries are keyed by day,
 * then by modality or person key, in the shape that LoadSPSBookingSummary and
 * LoadResourceBookingSummary return.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Velneto.RISr2.Configuration;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using Scheduling.DataModel.Adapters;

namespace Scheduling.DataModel.Adapters
{
    /// <summary>
    /// Builds a modality's day-by-day availability for the search.
    /// </summary>
    public abstract class ModalityTemplateAdapter
    {
        /// <summary>
        /// modSigSet holds one text per day and modality, one hex digit a minute.
        /// SearchHelper.ConvertStringToSignature packs that text into 720 bytes. Appointments in
        /// appointmentsToIgnore are passed in for the implementation to leave out of the booked
        /// load.
        /// </summary>
        public abstract ModalityTemplateDM GetSearchDM(DateTime StartDateTime, DateTime EndDateTime, decimal SchedulingGroup, decimal SPSCode, decimal Modality, decimal Schema, SearchDataSets dataSets, Dictionary<DateTime, Dictionary<decimal, String>> modSigSet, SystemConfiguration conf, List<ScheduleAptItem> appointmentsToIgnore);
    }

    /// <summary>
    /// Builds a staff member's day-by-day availability for the search.
    /// </summary>
    public abstract class ResourceTemplateAdapter
    {
        /// <summary>
        /// The parameter order differs from the modality version: appointmentsToIgnore comes before
        /// conf here and after it there, so callers switching between the two must reorder.
        /// </summary>
        public abstract ResourceTemplateDM GetSearchDM(DateTime StartDateTime, DateTime EndDateTime, decimal resourcePersonKey, decimal spsKey, decimal modalityResourceLocation, SearchDataSets dataSets, Dictionary<DateTime, Dictionary<decimal, String>> resourceSignatureSet, List<ScheduleAptItem> appointmentsToIgnore, SystemConfiguration conf);
    }
}

namespace SchedulingDataModel.DataModel.Adapter
{
    /// <summary>
    /// Builds the search state for a set of requested procedures.
    /// </summary>
    public abstract class FullSearchAdapter
    {
        /// <summary>
        /// The overloads each add parameters in turn: modalities to restrict to, then the patient's
        /// future exams, then a manual-only switch.
        /// </summary>
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, bool overrideSchedulingPriority, SystemConfiguration conf);
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, bool overrideSchedulingPriority, SystemConfiguration conf);
        /// <summary>
        /// This overload and the next share their leading parameter types, so the argument count
        /// picks between them. Here the bool is useStudyModalityPriorities, not
        /// overrideSchedulingPriority.
        /// </summary>
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, List<ScheduleAptItem> patientFutureExams, bool useStudyModalityPriorities, SystemConfiguration conf);
        public abstract FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, List<ScheduleAptItem> patientFutureExams, bool overrideSchedulingPriority, bool includeManualOnlyModalities, SystemConfiguration conf);
        /// <summary>
        /// Takes one procedure code and a list of modalities rather than an array of codes.
        /// </summary>
        public abstract BatchFullSearch GetBatchFullSearch(List<decimal> Modalities, decimal SPS_Code, bool overrideSchedulingPriority, SystemConfiguration conf);
    }

    /// <summary>
    /// A search over several modalities for one procedure; the client adapter offers none.
    /// </summary>
    public abstract class BatchFullSearch
    {
    }
}
