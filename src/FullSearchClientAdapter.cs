/*
 * Builds client-side search data for scheduling from typed DataSets. The full-search adapter
 * filters schedule-group rows by SPS codes, group key and an optional modality list. It maps each
 * modality to its SPS codes and groups modalities by parent facility, then passes both maps to
 * FullSearchClient. The modality and resource template adapters walk a date range one day at a
 * time. For each day they add availability entries to a shared schedule list and append that day's
 * signature bytes, and they build a template data model from both.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using System.Runtime.Serialization.Json;

using log4net;

using Velneto.RISr2.Datastore.WebReference;
using Velneto.RISr2.Configuration;
using Velneto.RISr2.r2Common;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using Scheduling.DataModel.SearchDM;
using SchedulingDataModel.DataModel.Adapter;
using Scheduling.DataModel.Adapters;

namespace SchedulingClientAdapter {
	/// <summary>
	/// All four public overloads forward to the private GetFullSearch. They differ only in whether
	/// a modality subset is applied, which future exams are passed, and whether PRIORITY -1 rows
	/// are kept; the boolean passed as overrideSchedulingPriority fills the
	/// useStudyModalityPriorities slot.
	/// </summary>
	public class FullSearchClientAdapter : FullSearchAdapter	{
		/// <summary>
		/// Overwritten on every private GetFullSearch call before FullSearchClient is built, so it
		/// holds the configuration of the latest call on this instance.
		/// </summary>
		private SystemConfiguration mConf;
		public FullSearchClientAdapter() {}

		/// <summary>
		/// Overloads that pass no modality list set UseModalitySubset false and Modalities null;
		/// the facility grouping below then groups the modalities the schedule rows yield.
		/// </summary>
		public override FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, bool overrideSchedulingPriority, SystemConfiguration conf) {
			return GetFullSearch(SPSCode, SchedulingGroupKey, msg, null, false, new List<ScheduleAptItem>(), overrideSchedulingPriority, true, conf);
		}

		public override FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, bool overrideSchedulingPriority, SystemConfiguration conf) {
			return GetFullSearch(SPSCode, SchedulingGroupKey, msg, Modalities, true, new List<ScheduleAptItem>(), overrideSchedulingPriority, true, conf);
		}

		/// <summary>
		/// This is the only overload that passes includeManualOnlyModalities false, so schedule
		/// rows with PRIORITY -1 are dropped.
		/// </summary>
		public override FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, List<ScheduleAptItem> patientFutureExams, bool useStudyModalityPriorities, SystemConfiguration conf) {
			return GetFullSearch(SPSCode, SchedulingGroupKey, msg, Modalities, true, patientFutureExams, useStudyModalityPriorities, false, conf);
		}

		public override FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet msg, decimal[] Modalities, List<ScheduleAptItem> patientFutureExams, bool overrideSchedulingPriority, bool includeManualOnlyModalities, SystemConfiguration conf) {
			return GetFullSearch(SPSCode, SchedulingGroupKey, msg, Modalities, true, patientFutureExams, overrideSchedulingPriority, includeManualOnlyModalities, conf);
		}

		private FullSearch GetFullSearch(decimal[] SPSCode, decimal SchedulingGroupKey, DataSet modalityScheduleGroupSet, decimal[] Modalities, bool UseModalitySubset, List<ScheduleAptItem> patientFutureExams, bool useStudyModalityPriorities, bool includeManualOnlyModalities, SystemConfiguration conf) {
			FullSearch fs = null;
			// The DataSet must actually be a ModalityScheduleGroup, otherwise the cast throws
			// InvalidCastException.
			ModalityScheduleGroup msgs = (ModalityScheduleGroup)modalityScheduleGroupSet;
			mConf = conf;
			// Builds an IN list for the filter: each code plus ", ", then the trailing two
			// characters are cut. For SPSCode {4, 7}, "(4, 7, " becomes "(4, 7)". With an empty
			// array the builder holds only "(", and Remove throws ArgumentOutOfRangeException.
			StringBuilder sb = new StringBuilder("(");
			foreach (decimal sps in SPSCode) {
				sb.Append(sps.ToString() + ", ");
			}
			sb.Remove(sb.Length - 2, 2);
			sb.Append(")");
			String spsCodeList = sb.ToString();

			// DataColumn.ToString yields the column name here, so this appends a "PRIORITY <> -1"
			// style clause. When manual-only modalities are included, it becomes a single space
			// and adds no condition.
			String manualOnlyFilter = " and " + msgs.MODALITY_SCHEDULE.PRIORITYColumn + " <> -1";
			if (includeManualOnlyModalities)
			{
				manualOnlyFilter = " ";
			}

			DataRow[] schedules;
			if (UseModalitySubset) {
				// Reuses the builder: keeping only "(" lets the same code produce the modality
				// list, such as "(12, 15)". spsCodeList was already copied to a string, so it is
				// unaffected.
				sb.Remove(1, sb.Length - 1);
				foreach (decimal mod in Modalities) {
					sb.Append(mod.ToString() + ", ");
				}
				sb.Remove(sb.Length - 2, 2);
				sb.Append(")");
				schedules = msgs.MODALITY_SCHEDULE.Select(msgs.MODALITY_SCHEDULE.SPS_CODE_KEYColumn + " IN " + spsCodeList + " and " + msgs.MODALITY_SCHEDULE.MODALITY_KEYColumn + " IN " + sb.ToString() + " and " + msgs.MODALITY_SCHEDULE.MODALITY_SCHEDULE_GROUP_KEYColumn + " = " + SchedulingGroupKey + manualOnlyFilter);
			}
			else {
				schedules = msgs.MODALITY_SCHEDULE.Select(msgs.MODALITY_SCHEDULE.SPS_CODE_KEYColumn + " IN " + spsCodeList + " and " + msgs.MODALITY_SCHEDULE.MODALITY_SCHEDULE_GROUP_KEYColumn + " = " + SchedulingGroupKey + manualOnlyFilter);
			}

			// Keys are modality keys, and each value holds the distinct SPS codes of the rows
			// naming that modality. For example, rows (12, 4), (12, 7) and (12, 4) give {12: [4,
			// 7]}.
			Dictionary<decimal, List<decimal>> modalitiesSchedulableForSPS = new Dictionary<decimal, List<decimal>>();
			foreach (DataRow dr in schedules) {
				if (!modalitiesSchedulableForSPS.ContainsKey((decimal)dr[msgs.MODALITY_SCHEDULE.MODALITY_KEYColumn.ColumnName])) {
					modalitiesSchedulableForSPS[(decimal)dr[msgs.MODALITY_SCHEDULE.MODALITY_KEYColumn.ColumnName]] = new List<decimal>();
				}
				if (!modalitiesSchedulableForSPS[(decimal)dr[msgs.MODALITY_SCHEDULE.MODALITY_KEYColumn.ColumnName]].Contains((decimal)dr[msgs.MODALITY_SCHEDULE.SPS_CODE_KEYColumn.ColumnName])) {
					modalitiesSchedulableForSPS[(decimal)dr[msgs.MODALITY_SCHEDULE.MODALITY_KEYColumn.ColumnName]].Add((decimal)dr[msgs.MODALITY_SCHEDULE.SPS_CODE_KEYColumn.ColumnName]);
				}
			}

			// Groups the requested modalities by parent facility; with no list, those that the
			// schedule rows yielded.
			Dictionary<decimal, List<decimal>> facilitiesWithModalities = new Dictionary<decimal, List<decimal>>();
			// A listed modality with no matching schedule row still lands in a facility here but
			// not in the map above. A key repeated in Modalities is added to its facility's list
			// twice.
			foreach (decimal mod in Modalities ?? modalitiesSchedulableForSPS.Keys.ToArray()) {
				decimal facilityKey = Utils.DataSet.ModalityLocation.GetParentFacilityKey(mod);
				if (!facilitiesWithModalities.ContainsKey(facilityKey)) facilitiesWithModalities[facilityKey] = new List<decimal>();
				facilitiesWithModalities[facilityKey].Add(mod);
			}

			// Both maps and the minimum study duration from conf go to FullSearchClient; mConf is
			// the same object as conf.
			fs = new FullSearchClient(modalitiesSchedulableForSPS, facilitiesWithModalities, conf.MinimumStudyDuration, patientFutureExams, useStudyModalityPriorities, mConf);
			return fs;
		}

		/// <summary>
		/// Returns null for every input, so callers receive no batch search from this adapter.
		/// </summary>
		public override BatchFullSearch GetBatchFullSearch(List<decimal> Modalities, decimal SPS_Code, bool overrideSchedulingPriority, SystemConfiguration conf) {
			return null;
		}
	}

	/// <summary>
	/// Builds a modality's per-day availability and signatures from the schedule template,
	/// holidays, open/close dates and exception tables in SearchDataSets.
	/// </summary>
	class ModalityTemplateClientAdapter : ModalityTemplateAdapter	{
		private bool IsHoliday(DateTime CurrDate, Holiday hol) {
			// CurrDate goes into the filter in its default string form inside quotes. Only ACTIVE
			// 'Y' holiday rows count, and one match is enough.
			DataRow[] holidays = hol.HOLIDAY.Select(string.Format(hol.HOLIDAY.HOLIDAY_DATEColumn.ColumnName + " = '{0}' and " + hol.HOLIDAY.ACTIVEColumn.ColumnName + " = 'Y'", CurrDate));
			return holidays.Length > 0;
		}

		private bool IsModalityOpen(DateTime CurrDate, decimal Modality, Velneto.RISr2.Datastore.WebReference.Modality mod) {
			// The modality key must exist in the MODALITY table: a missing row gives null, and
			// reading ACTIVE then throws.
			Velneto.RISr2.Datastore.WebReference.Modality.MODALITYRow modrow = mod.MODALITY.FindByMODALITY_KEY(Modality);
			bool modalityIsOpen;
			// ToUpper makes "y" count as active too; any other value closes the modality for every
			// date.
			if (modrow.ACTIVE.ToUpper().Equals("Y")) {
				DateTime startDate = modrow.OPEN_DATE;
				DateTime endDate = modrow.IsCLOSE_DATENull() ? DateTime.MaxValue : modrow.CLOSE_DATE;
				// OPEN_DATE is the first open day and CLOSE_DATE the first closed one. A null
				// CLOSE_DATE means no end.
				modalityIsOpen = CurrDate.CompareTo(startDate) >= 0 && CurrDate.CompareTo(endDate) < 0;
			}
			else {
				modalityIsOpen = false;
			}
			return modalityIsOpen;
		}
				
		/// <summary>
		/// Uses the template of the first MODALITY_SCHEDULE row matching the SPS code, modality and
		/// group, and returns null when no row matches.
		/// </summary>
		public override ModalityTemplateDM GetSearchDM(DateTime StartDateTime, DateTime EndDateTime, decimal SchedulingGroup, decimal SPSCode, decimal Modality, decimal Schema, SearchDataSets dataSets, Dictionary<DateTime, Dictionary<decimal, String>> modSigSet, SystemConfiguration conf, List<ScheduleAptItem> appointmentsToIgnore) {
			List<byte> signatures = new List<byte>();
			ModalityScheduleGroup msgs = (ModalityScheduleGroup)dataSets.ModalityScheduleGroupSet;
			DataRow[] rows = msgs.MODALITY_SCHEDULE.Select(msgs.MODALITY_SCHEDULE.SPS_CODE_KEYColumn.ColumnName + " = " + SPSCode + " and " + msgs.MODALITY_SCHEDULE.MODALITY_KEYColumn.ColumnName + " = " + Modality + " and " + msgs.MODALITY_SCHEDULE.MODALITY_SCHEDULE_GROUP_KEYColumn.ColumnName + " = " + SchedulingGroup);
			DataRow dr = null;
			if (rows.Count() > 0) dr = rows[0];
			else return null;
			decimal scheduleTemplateKey = (decimal)dr[msgs.MODALITY_SCHEDULE.SCHEDULE_TEMPLATE_KEYColumn.ColumnName];
			List<ScheduleAvailibiltyIndicator> schedule = new List<ScheduleAvailibiltyIndicator>();
			DateTime CurrDate = StartDateTime.Date;
			// The loop is exclusive of LastDate, so it covers the start date through one day past
			// the end date. Start 5 Mar 14:00 and end 7 Mar give days 5, 6, 7 and 8, which is four
			// signature blocks.
			DateTime LastDate = EndDateTime.Date.AddDays(2);
			while (CurrDate.CompareTo(LastDate) < 0) {

				ScheduleAptItem[] appointmentsToIgnoreToday = null;
				if (appointmentsToIgnore != null) {
					// Only appointments on this date and this modality are removed from the day's
					// signature; null here becomes an empty array further down.
					appointmentsToIgnoreToday = appointmentsToIgnore.Where(apt => apt.StartTime.Date == CurrDate && apt.Modality == Modality).ToArray();
				}
	
				byte[] sign;
				// The closed check runs first, so a closed modality on a holiday gets
				// DefUnAvailIndKey rather than the holiday indicator.
				if (!IsModalityOpen(CurrDate, Modality, (Velneto.RISr2.Datastore.WebReference.Modality)dataSets.ModalitySet)) {
					ScheduleAvailibiltyIndicator avail = new ScheduleAvailibiltyIndicator();
					avail.StartTime = CurrDate;
					// The whole-day entry runs from 00:00:00 to 23:59:59, for example 5 Mar
					// 00:00:00 to 5 Mar 23:59:59.
					avail.EndTime = CurrDate.AddDays(1).AddSeconds(-1);
					avail.Availibility_Indicator = conf.DefUnAvailIndKey;
					schedule.Add(avail);
				}
				else if (IsHoliday(CurrDate, (Holiday)dataSets.HolidaySet)) {
					ScheduleAvailibiltyIndicator avail = new ScheduleAvailibiltyIndicator();
					avail.StartTime = CurrDate;
					avail.EndTime = CurrDate.AddDays(1).AddSeconds(-1);
					avail.Availibility_Indicator = conf.DefHolidayIndKey;
					schedule.Add(avail);
				}
				else {
					ScheduleException se = (ScheduleException)dataSets.ScheduleException;
					DataRow[] ex = GetScheduleExceptions(se, SPSCode, Modality, SchedulingGroup, Schema, CurrDate);
					// Exceptions carrying this indicator key are kept out of dayExceptions by the
					// last clause of the filter below.
					int transparentAvailIndKey = Utils.GUIConfiguration.getInstance().DefTransparentExceptionIndicatorKey;
					Velneto.RISr2.Datastore.WebReference.Modality mds = (Velneto.RISr2.Datastore.WebReference.Modality)dataSets.ModalitySet;                   
					// Selects this modality's exceptions that touch the day: FROM_DATE falls
					// within the day, TO_DATE falls within it, or the range spans midnight at its
					// start. An exception from 4 Mar 08:00 to 6 Mar 12:00 matches 5 Mar through
					// the third clause.
					DataRow[] dayExceptions = mds.MODALITY_AVAILABLE_EXCEPTION.Select("" + mds.MODALITY_AVAILABLE_EXCEPTION.MODALITY_KEYColumn.ColumnName + " = " + Modality + " and (('" + CurrDate + "' <= " + mds.MODALITY_AVAILABLE_EXCEPTION.FROM_DATEColumn.ColumnName + " and '" + CurrDate.AddDays(1) + "' >= " + mds.MODALITY_AVAILABLE_EXCEPTION.FROM_DATEColumn.ColumnName + ") or ('" + CurrDate + "' <= " + mds.MODALITY_AVAILABLE_EXCEPTION.TO_DATEColumn.ColumnName + " and '" + CurrDate.AddDays(1) + "' >= " + mds.MODALITY_AVAILABLE_EXCEPTION.TO_DATEColumn.ColumnName + ") or ('" + CurrDate + "' <= " + mds.MODALITY_AVAILABLE_EXCEPTION.TO_DATEColumn.ColumnName + " and '" + CurrDate + "' >= " + mds.MODALITY_AVAILABLE_EXCEPTION.FROM_DATEColumn.ColumnName + ")) and " + mds.MODALITY_AVAILABLE_EXCEPTION.AVAILABILITY_INDICATOR_KEYColumn.ColumnName + " <> '" + transparentAvailIndKey + "'");

					AvailabilityIndicator ai = (AvailabilityIndicator)dataSets.AvailabilityIndicatorSet;
					// Both lookups are rebuilt each day and keep only indicators with a positive
					// ALLOW_DAYS_IN_ADVANCE or ALLOW_N_NEXT_DAYS value, keyed by indicator key.
					AvailabilityIndicator.AVAILABILITY_INDICATORRow[] aiRows = (AvailabilityIndicator.AVAILABILITY_INDICATORRow[])ai.AVAILABILITY_INDICATOR.Select(ai.AVAILABILITY_INDICATOR.ALLOW_DAYS_IN_ADVANCEColumn.ColumnName + "> 0");
					Dictionary<decimal, decimal> aiDictDaysInAdvance = aiRows.ToDictionary(row => row.AVAILABILITY_INDICATOR_KEY, row => row.ALLOW_DAYS_IN_ADVANCE);
					aiRows = (AvailabilityIndicator.AVAILABILITY_INDICATORRow[])ai.AVAILABILITY_INDICATOR.Select(ai.AVAILABILITY_INDICATOR.ALLOW_N_NEXT_DAYSColumn.ColumnName + "> 0");
					Dictionary<decimal, decimal> aiDictNextDays = aiRows.ToDictionary(row => row.AVAILABILITY_INDICATOR_KEY, row => row.ALLOW_N_NEXT_DAYS);

					// The template version is looked up per day, so a version that takes effect
					// inside the range applies from its own date onward.
					decimal templateVersionKey = SchedulerHelperClient.FindTemplateVersion(scheduleTemplateKey, CurrDate, (ScheduleTemplate)dataSets.ScheduleTemplateSet);
					// Receives the same schedule list that collects the whole-day entries above;
					// that list goes into ModalityTemplateDM at the end.
					SchedulerHelperClient.GetScheduleForDay(CurrDate, templateVersionKey, Schema, (ScheduleTemplate)dataSets.ScheduleTemplateSet, schedule, aiDictDaysInAdvance, aiDictNextDays, dayExceptions, ex, conf, dataSets.TemplateVersionItemForModalities, dataSets.TemplateVersionItemForResources);
				}

				// The signature for a day comes from modSigSet when present, less the appointments
				// to ignore; otherwise EmptySignature is appended so each day still adds a block in order.
				if (modSigSet.ContainsKey(CurrDate) && modSigSet[CurrDate].ContainsKey(Modality)) {
					// The [] collection expression supplies an empty array when no appointments
					// were given.
					sign = SchedulerHelperClient.RemoveAppointmentsFromSignature(SearchHelper.ConvertStringToSignature(modSigSet[CurrDate][Modality]), appointmentsToIgnoreToday ?? []);
				} else {
					sign = SchedulerHelperClient.EmptySignature;
				}
				signatures.AddRange(sign);
				CurrDate = CurrDate.AddDays(1);
			}
			// Gets the caller's StartDateTime and EndDateTime, not the extended day range the loop
			// covered.
			ModalityTemplateDM tm = new ModalityTemplateDM(StartDateTime, EndDateTime, signatures.ToArray(), schedule, conf);
			return tm;
		}

		/// <summary>
		/// Works in two steps. First it collects keys of exception headers matching the modality,
		/// scheme, SPS code and date, where a null group key matches any group. Then it returns the
		/// item rows under those keys.
		/// </summary>
		private DataRow[] GetScheduleExceptions(ScheduleException scheduleExceptionSet, decimal SPSCode, decimal Modality, decimal SchedulingGroup, decimal Schema, DateTime CurrDate) {
			IEnumerable<decimal> scheduleExceptions =
				from ScheduleException.SCHEDULE_EXCEPTIONRow row in scheduleExceptionSet.SCHEDULE_EXCEPTION
				where (row.MODALITY == Modality && row.SCHEDULE_SCHEME_KEY == Schema && (row.IsSCHEDULE_GROUP_KEYNull() || row.SCHEDULE_GROUP_KEY == SchedulingGroup) && CurrDate.Date == row.EXCEPTION_DATE && row.SPS_CODE_KEY == SPSCode)
				select row.SCHEDULE_EXCEPTION_KEY;
			// scheduleExceptions is a deferred query, so each Contains call here re-runs the
			// header scan.
			IEnumerable<DataRow> exceptionItems =
				from ScheduleException.SCHEDULE_EXCEPTION_ITEMRow itemRow in scheduleExceptionSet.SCHEDULE_EXCEPTION_ITEM
				where scheduleExceptions.Contains(itemRow.SCHEDULE_EXCEPTION_KEY)
				select itemRow;

			// Gives an empty array when no header or item matches.
			return exceptionItems.ToArray();
		}
	}

	/// <summary>
	/// Builds a resource person's per-day schedule and signatures. Unlike the modality adapter, it
	/// has no open or holiday checks and no schedule exception items, and it uses scheme key -1.
	/// </summary>
	public class ResourceTemplateClientAdapter : ResourceTemplateAdapter {
		public override ResourceTemplateDM GetSearchDM(DateTime StartDateTime, DateTime EndDateTime, decimal resourcePersonKey, decimal spsKey, decimal modalityResourceLocation, SearchDataSets dataSets, Dictionary<DateTime, Dictionary<decimal, String>> resourceSignatureSet, List<ScheduleAptItem> appointmentsToIgnore, SystemConfiguration conf) {
			List<byte> signatures = new List<byte>();
			ResourceSchedule rs = (ResourceSchedule)dataSets.ResourceScheduleSet;
			// FindRows matches values against the view's sort columns in order, so that view must
			// be sorted by person key and then SPS key.
			DataRowView[] rows = dataSets.ResourceScheduleForResourcesToDelete.FindRows(new object[]{ resourcePersonKey,spsKey});

			string spsClause = string.Empty;

			// Decimal.MinusOne means no location filter. Otherwise, rows with a null location or
			// the given location are kept.
			if (modalityResourceLocation != Decimal.MinusOne) {
				List<DataRowView> r = new List<DataRowView>();
				foreach (DataRowView df in rows) {
					if (((ResourceSchedule.RESOURCE_SCHEDULERow)df.Row).IsRESOURCE_LOCATION_KEYNull() || ((ResourceSchedule.RESOURCE_SCHEDULERow)df.Row).RESOURCE_LOCATION_KEY == modalityResourceLocation)
						r.Add(df);
				}
				rows = r.ToArray();
			}

			if (rows.Count() == 0) {
                return null;
			}
			// Only the first remaining row's template is used.
			decimal scheduleTemplateKey = ((ResourceSchedule.RESOURCE_SCHEDULERow)rows[0].Row).SCHEDULE_TEMPLATE_KEY;
			List<ScheduleAvailibiltyIndicator> schedule = new List<ScheduleAvailibiltyIndicator>();
			DateTime CurrDate = StartDateTime.Date;

			// Includes every date from the start date through the end date. An end of 7 Mar 10:00
			// still includes 7 Mar, because 7 Mar 00:00 is not later than it.
			for (; CurrDate <= EndDateTime; CurrDate = CurrDate.AddDays(1)) {
				ScheduleAptItem[] appointmentsToIgnoreToday = null;
				if (appointmentsToIgnore != null) {
					// Appointments are matched by date only, not by person.
					appointmentsToIgnoreToday = appointmentsToIgnore.Where(apt => apt.StartTime.Date == CurrDate).ToArray();
				}

				//get unavailable indicator, etc...
				ResourceAvailableException dr = (ResourceAvailableException)dataSets.ResourceAvailableException;
				// Uses the same day-overlap test as the modality exceptions, keyed by person, with
				// no indicator excluded.
				DataRow[] dayExceptions = dr.RESOURCE_AVAILABLE_EXCEPTION.Select("" + dr.RESOURCE_AVAILABLE_EXCEPTION.PERSON_KEYColumn.ColumnName + " = " + resourcePersonKey + spsClause + " and (('" + CurrDate + "' <= " + dr.RESOURCE_AVAILABLE_EXCEPTION.FROM_DATEColumn.ColumnName + " and '" + CurrDate.AddDays(1) + "' >= " + dr.RESOURCE_AVAILABLE_EXCEPTION.FROM_DATEColumn.ColumnName + ") or ('" + CurrDate + "' <= " + dr.RESOURCE_AVAILABLE_EXCEPTION.TO_DATEColumn.ColumnName + " and '" + CurrDate.AddDays(1) + "' >= " + dr.RESOURCE_AVAILABLE_EXCEPTION.TO_DATEColumn.ColumnName + ") or ('" + CurrDate + "' <= " + dr.RESOURCE_AVAILABLE_EXCEPTION.TO_DATEColumn.ColumnName + " and '" + CurrDate + "' >= " + dr.RESOURCE_AVAILABLE_EXCEPTION.FROM_DATEColumn.ColumnName + "))");
				AvailabilityIndicator ai = (AvailabilityIndicator)dataSets.AvailabilityIndicatorSet;
				AvailabilityIndicator.AVAILABILITY_INDICATORRow[] aiRows = (AvailabilityIndicator.AVAILABILITY_INDICATORRow[])ai.AVAILABILITY_INDICATOR.Select(ai.AVAILABILITY_INDICATOR.ALLOW_DAYS_IN_ADVANCEColumn.ColumnName + "> 0");
				Dictionary<decimal, decimal> aiDictDaysInAdvance = aiRows.ToDictionary(row => row.AVAILABILITY_INDICATOR_KEY, row => row.ALLOW_DAYS_IN_ADVANCE);
				aiRows = (AvailabilityIndicator.AVAILABILITY_INDICATORRow[])ai.AVAILABILITY_INDICATOR.Select(ai.AVAILABILITY_INDICATOR.ALLOW_N_NEXT_DAYSColumn.ColumnName + "> 0");
				Dictionary<decimal, decimal> aiDictNextDays = aiRows.ToDictionary(row => row.AVAILABILITY_INDICATOR_KEY, row => row.ALLOW_N_NEXT_DAYS);

				decimal templateVersionKey = SchedulerHelperClient.FindTemplateVersion(scheduleTemplateKey, CurrDate, (ScheduleTemplate)dataSets.ScheduleTemplateSet);
				// Passes -1 as the scheme key and null for schedule exception items.
				SchedulerHelperClient.GetScheduleForDay(CurrDate, templateVersionKey, Decimal.MinusOne, (ScheduleTemplate)dataSets.ScheduleTemplateSet, schedule, aiDictDaysInAdvance, aiDictNextDays, dayExceptions, null, conf, dataSets.TemplateVersionItemForModalities, dataSets.TemplateVersionItemForResources);

				byte[] sign;
				if (resourceSignatureSet.ContainsKey(CurrDate) && resourceSignatureSet[CurrDate].ContainsKey(resourcePersonKey)) {
					sign = SchedulerHelperClient.RemoveAppointmentsFromSignature(SearchHelper.ConvertStringToSignature(resourceSignatureSet[CurrDate][resourcePersonKey]), appointmentsToIgnoreToday ?? []);
				}
				else {
					sign = SchedulerHelperClient.EmptySignature;
				}

				signatures.AddRange(sign);

			}

			return new ResourceTemplateDM(StartDateTime, EndDateTime, signatures.ToArray(), schedule, conf);

		}
	}
}
