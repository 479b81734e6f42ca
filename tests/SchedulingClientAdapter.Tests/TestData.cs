/*
 * Test fixtures and a search subclass for the scheduling client adapter tests. TestSearch wraps
 * FullSearchClient's hooks with fixed scheduling group, limits and helper arguments so tests can
 * call them directly. TestData builds typed data sets in code. Store writes those sets as XML
 * files and points RIS_DATA_DIR at them, so Store must run before anything that reads a lookup
 * table. Signature and Range build booking texts, and Slots and Day turn availability slots into
 * short strings that tests can compare.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using Scheduling.DataModel.Adapters;
using Scheduling.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using Velneto.RISr2.Datastore.WebReference;
using Xunit;

// The data store stand-in reads the folder named by RIS_DATA_DIR, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchedulingClientAdapter.Tests
{
    /// <summary>
    /// Calls FullSearchClient's hooks the way the search engine does.
    /// </summary>
    public class TestSearch(SystemConfiguration conf) : FullSearchClient(new Dictionary<decimal, List<decimal>>(), new Dictionary<decimal, List<decimal>>(), 10, false, conf)
    {
        /// <summary>
        /// Makes the adapter factory reachable from tests so GetSearchDM can be called on it
        /// directly.
        /// </summary>
        public ModalityTemplateAdapter ModalityTemplateAdapter => getModalityTemplateAdapter();
        public List<ScheduleAptItem> Conflicts(decimal patientKey) => buildConflictingAppointments(patientKey);
        /// <summary>
        /// The second argument of getSpsCodesByOrder is always null here.
        /// </summary>
        public SPSIdentifier[] SpsCodesByOrder(DataSet spsDetail) => getSpsCodesByOrder(spsDetail, null);
        /// <summary>
        /// The scheduling group is fixed at 1, the group that ScheduleGroup fills with most rows.
        /// </summary>
        public List<List<decimal[]>> SortedSharedModalities(List<List<decimal>> facilities, SPSIdentifier[] codes, DataSet msg) => GetSortedSharedModalities(facilities, codes, 1, msg);
        public ResourceIdentifier[] ResourcePriorities(decimal sps, List<decimal> persons, DataSet rs, decimal location) => GetResourcePriorities(sps, persons, rs, location);
        public Dictionary<DateTime, Dictionary<decimal, string>> ModalitySignature(DateTime start, DateTime end, List<decimal> modalities) => getModalitySignature(start, end, modalities);
        public int PreparationTime(decimal sps, DataSet codes) => getSPSPreparationTime(sps, codes);
        /// <summary>
        /// Group 1 again: for code 101 it yields modalities 1 and 3 at priority 1 and modality 2 at
        /// priority 2.
        /// </summary>
        public ModalityIdentifier[] Modalities(decimal[] modalities, decimal sps, DataSet msg) => GetModalities(1, modalities, sps, msg);
        /// <summary>
        /// Passes an empty ResourceLocations, plus the sorted view that the ResourceScheduleSet
        /// setter built. That view exists only once that property has been assigned, so sets must
        /// come from Sets or be filled the same way.
        /// </summary>
        public List<decimal> PersonKeysToDelete(decimal location, decimal sps, List<decimal> persons, SearchDataSets sets) => getPersonKeysToDelete(location, sps, persons, sets.ResourceScheduleSet, new ResourceLocations(), sets.ResourceScheduleForResourcesToDelete);

        public void ModifyBySeries(DataRow[] seriesRows, List<ScheduleAptItem> scheduled, ref DateTime start, ref DateTime end, ref decimal seriesKey, decimal sequence, ref bool workDaysOnly)
        {
            // sequence is copied into this wrapper, so whatever the hook writes back to it is
            // lost; start, end, seriesKey and workDaysOnly do reach the caller. Both numeric
            // arguments before them are 0.
            ModifySearchParametersBySeries(seriesRows, scheduled, 0, 0, ref start, ref end, ref seriesKey, ref sequence, ref workDaysOnly);
        }
    }

    public static class TestData
    {
        /// <summary>
        /// A Monday well ahead of today.
        /// </summary>
        public static readonly DateTime Monday = new DateTime(2031, 3, 3);

        /// <summary>
        /// Indicator 1 is available, 2 unavailable and 3 holiday; Template's slots carry 1. Exams
        /// with status key 9 count as cancelled, since LoadBookingSummary compares STATUS_KEY's
        /// text against this list.
        /// </summary>
        public static SystemConfiguration Conf() => new SystemConfiguration { MinimumStudyDuration = 10, DefAvailIndKey = 1, DefUnAvailIndKey = 2, DefHolidayIndKey = 3, CancelledStatusKeys = new List<string> { "9" } };

        /// <summary>
        /// Points the data store at a new folder and writes the sets into it.
        /// </summary>
        public static void Store(params DataSet[] sets)
        {
            // Each call makes a new empty folder, so no file from an earlier test remains. A set
            // that is not written here makes getLookupTable fail when it reads the missing file.
            string folder = Directory.CreateTempSubdirectory("ris-test").FullName;
            // The variable is process-wide, and PathOf reads it on every call, so all later
            // lookups in the process read this folder.
            Environment.SetEnvironmentVariable("RIS_DATA_DIR", folder);
            // The file name is DataSetName, which TypedDataSet sets to the class name, so it
            // matches what getLookupTable(nameof(...)) asks for.
            foreach (DataSet set in sets)
                set.WriteXml(Path.Combine(folder, set.DataSetName + ".xml"));
        }

        /// <summary>
        /// Template (and version) key as given, enabled all year, on every weekday a slot
        /// 08:00-12:00 and 13:00-17:00 with indicator 1 in the given scheme.
        /// </summary>
        public static ScheduleTemplate Template(decimal version, decimal scheme = 1)
        {
            ScheduleTemplate template = new ScheduleTemplate();
            // The same key goes into both leading columns, so Sets, reading SCHEDULE_TEMPLATE_KEY,
            // gets back the version passed in.
            template.SCHEDULE_TEMPLATE_VERSION.Rows.Add(version, version, "Y");
            template.SCHEDULE_VERSION_ENABLED_DATE.Rows.Add(version, new DateTime(2000, 1, 1), new DateTime(2000, 12, 31));
            // day runs 0 to 6, so all seven DAY_OF_WEEK values get both slots.
            for (int day = 0; day < 7; day++)
            {
                // Item keys are version × 100 + 2 × day (+1 for the afternoon). For example,
                // version 2, day 3 gives 206 and 207, unique as long as each day gives two keys
                // below 100. Times are built on Monday's date.
                template.SCHEDULE_TEMPLATE_ITEM.Rows.Add(version * 100 + 2 * day, version, day, scheme, Monday.AddHours(8), Monday.AddHours(12), 1);
                template.SCHEDULE_TEMPLATE_ITEM.Rows.Add(version * 100 + 2 * day + 1, version, day, scheme, Monday.AddHours(13), Monday.AddHours(17), 1);
            }
            return template;
        }

        /// <summary>
        /// Modalities 1 and 2 of facility 100 and 3 of facility 200, open since 2020; 2 at resource location 7.
        /// </summary>
        public static Modality Modalities()
        {
            Modality modality = new Modality();
            modality.MODALITY.Rows.Add(1, "CT1", "Y", new DateTime(2020, 1, 1), DBNull.Value, DBNull.Value, 100);
            // Only modality 2 has a value (7) in the sixth column; the last column is the
            // facility.
            modality.MODALITY.Rows.Add(2, "CT2", "Y", new DateTime(2020, 1, 1), DBNull.Value, 7, 100);
            modality.MODALITY.Rows.Add(3, "MR1", "Y", new DateTime(2020, 1, 1), DBNull.Value, DBNull.Value, 200);
            return modality;
        }

        /// <summary>
        /// Group 1: modality 1 does 101 (priority 1) and 102 (2), modality 2 does 101 (2) and
        /// 102 (1), modality 3 does 101 and 102 (1) and, manual-only, 103; group 2: modality 2 does 103.
        /// </summary>
        public static ModalityScheduleGroup ScheduleGroup(decimal template)
        {
            ModalityScheduleGroup msg = new ModalityScheduleGroup();
            // Columns are group, modality, procedure code, template and priority, the order the
            // summary above gives.
            msg.MODALITY_SCHEDULE.Rows.Add(1, 1, 101, template, 1);
            msg.MODALITY_SCHEDULE.Rows.Add(1, 1, 102, template, 2);
            msg.MODALITY_SCHEDULE.Rows.Add(1, 2, 101, template, 2);
            msg.MODALITY_SCHEDULE.Rows.Add(1, 2, 102, template, 1);
            msg.MODALITY_SCHEDULE.Rows.Add(1, 3, 101, template, 1);
            msg.MODALITY_SCHEDULE.Rows.Add(1, 3, 102, template, 1);
            // Priority -1 is the manual-only entry, so in group 1 code 103 has no modality at a
            // normal priority.
            msg.MODALITY_SCHEDULE.Rows.Add(1, 3, 103, template, -1);
            // Modality 2 does 103 only in group 2, so a group-1 search for 103 does not list it.
            msg.MODALITY_SCHEDULE.Rows.Add(2, 2, 103, template, 1);
            return msg;
        }

        /// <summary>
        /// Person 30 does 101 anywhere with priority 1, 31 does it at location 7 with priority 2,
        /// 32 at location 8; all on the given template.
        /// </summary>
        public static SearchDataSets Sets(ScheduleTemplate template)
        {
            ResourceSchedule schedule = new ResourceSchedule();
            // The first version row's template key, so every person below uses Template's slots.
            decimal templateKey = (decimal)template.SCHEDULE_TEMPLATE_VERSION.Rows[0]["SCHEDULE_TEMPLATE_KEY"];
            schedule.RESOURCE_SCHEDULE.Rows.Add(30, 101, templateKey, 1, DBNull.Value);
            // Only person 31 is tied to location 7, the location of modality 2.
            schedule.RESOURCE_SCHEDULE.Rows.Add(31, 101, templateKey, 2, 7);
            schedule.RESOURCE_SCHEDULE.Rows.Add(32, 101, templateKey, 1, 8);
            // Assigning ScheduleTemplateSet and ResourceScheduleSet runs their setters, which
            // build the sorted views the adapters read. The template must be a ScheduleTemplate,
            // or the setter's cast throws.
            return new SearchDataSets
            {
                ModalityScheduleGroupSet = ScheduleGroup(templateKey),
                ModalitySet = Modalities(),
                HolidaySet = new Holiday(),
                ScheduleException = new ScheduleException(),
                AvailabilityIndicatorSet = new AvailabilityIndicator(),
                ResourceAvailableException = new ResourceAvailableException(),
                ScheduleTemplateSet = template,
                ResourceScheduleSet = schedule,
            };
        }

        /// <summary>
        /// A day's signature text with one booking in each of the given minutes.
        /// </summary>
        public static string Signature(params int[] bookedMinutes)
        {
            // One '0' per minute of the day; a booked minute becomes '1'. A minute listed twice
            // still reads 1, and a minute outside 0-1439 throws.
            char[] minutes = new string('0', 1440).ToCharArray();
            foreach (int minute in bookedMinutes)
                minutes[minute] = '1';
            return new string(minutes);
        }

        /// <summary>
        /// For example, Range(480, 30) gives minutes 480 to 509, that is 08:00 to 08:29.
        /// </summary>
        public static int[] Range(int from, int count) => Enumerable.Range(from, count).ToArray();

        /// <summary>
        /// Each slot as "dd HH:mm-HH:mm/indicator".
        /// </summary>
        public static string Slots(IEnumerable<ScheduleAvailibiltyIndicator> slots)
        {
            // For example, Template's first Monday slot prints as "03 08:00-12:00/1".
            return string.Join(" ", slots.Select(slot => $"{slot.StartTime:dd HH:mm}-{slot.EndTime:HH:mm}/{slot.Availibility_Indicator}"));
        }

        /// <summary>
        /// GetScheduleForDay's slots for the date, as Slots gives them.
        /// </summary>
        public static string Day(ScheduleTemplate template, DateTime date, decimal version, decimal scheme = 1, SystemConfiguration conf = null, Dictionary<decimal, decimal> daysInAdvance = null, Dictionary<decimal, decimal> nextDays = null)
        {
            // Built only so the ScheduleTemplateSet setter creates the two sorted views passed
            // below.
            SearchDataSets sets = new SearchDataSets { ScheduleTemplateSet = template };
            List<ScheduleAvailibiltyIndicator> slots = new List<ScheduleAvailibiltyIndicator>();
            // No exception rows and a null argument are passed. Dictionaries left out default to
            // empty, and conf defaults to Conf().
            SchedulerHelperClient.GetScheduleForDay(date, version, scheme, template, slots, daysInAdvance ?? new Dictionary<decimal, decimal>(), nextDays ?? new Dictionary<decimal, decimal>(), new DataRow[0], null, conf ?? Conf(), sets.TemplateVersionItemForModalities, sets.TemplateVersionItemForResources);
            return Slots(slots);
        }
    }
}
