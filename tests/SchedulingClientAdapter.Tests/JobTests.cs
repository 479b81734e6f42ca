/*
 * Runs each scheduling job once on small typed data sets built in the test, some first written
 * with Store to the data folder that the RISDataStore stub reads its XML from. TestSearch reaches
 * the search hooks through its own methods, and the TestData helpers build the inputs and print
 * the results. In Slots output each slot is a day number, a from-to time and, after the slash, its
 * availability indicator. Stored files and the data store's shared list of scheduled appointments
 * outlive a test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using Scheduling.DataModel.Adapters;
using Scheduling.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using Velneto.RISr2.Datastore;
using Velneto.RISr2.Datastore.WebReference;
using Xunit;
using static SchedulingClientAdapter.Tests.TestData;

namespace SchedulingClientAdapter.Tests
{
    /// <summary>
    /// One test a job that the library offers.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Sorting by key makes the text independent of dictionary order: {3:[101,103], 1:[101]}
        /// prints as 1:101 3:101,103.
        /// </summary>
        private static string Map(Dictionary<decimal, List<decimal>> map)
        {
            return string.Join(" ", map.OrderBy(entry => entry.Key).Select(entry => entry.Key + ":" + string.Join(",", entry.Value)));
        }

        [Fact]
        public void GetFullSearch_MapsModalitiesToTheirCodesAndGroupsThemByFacility()
        {
            Store(Modalities());
            ModalityScheduleGroup msg = ScheduleGroup(1);
            FullSearchClientAdapter adapter = new FullSearchClientAdapter();

            FullSearch subset = adapter.GetFullSearch(new decimal[] { 101, 103 }, 1, msg, new decimal[] { 1, 3 }, new List<ScheduleAptItem>(), false, false, Conf());
            // Given modalities 1 and 3, modality 3 is expected with 101 only. The call below,
            // which takes in manual-only modalities, adds 103, and RuleTests shows that modality 3
            // is offered for 103 only as a manual-only modality.
            Assert.Equal("1:101 3:101", Map(subset.ModalityStudyMap));
            // Modality 2 shares facility 100 with modality 1 but appears only in the call without
            // a list.
            Assert.Equal("100:1 200:3", Map(subset.ModFacilityMap));

            // No modality list: every modality of the group, manual-only ones included.
            FullSearch all = adapter.GetFullSearch(new decimal[] { 101, 103 }, 1, msg, false, Conf());
            Assert.Equal("1:101 2:101 3:101,103", Map(all.ModalityStudyMap));
            Assert.Equal("100:1,2 200:3", Map(all.ModFacilityMap));
        }

        [Fact]
        public void ModalityGetSearchDM_GivesTheTemplateSlotsAndTheSignatureLessTheAppointmentsToIgnore()
        {
            SearchDataSets sets = Sets(Template(10));
            // Range(a, n) gives the n minutes from a on, so modality 1 is booked from 8:00 to 8:29
            // and at 10:00 and 10:01.
            Dictionary<DateTime, Dictionary<decimal, string>> bookings = new Dictionary<DateTime, Dictionary<decimal, string>> { [Monday] = new Dictionary<decimal, string> { [1] = Signature([.. Range(480, 30), 600, 601]) } };
            List<ScheduleAptItem> ignore = new List<ScheduleAptItem> { new ScheduleAptItem(Monday.AddHours(8), 30, "", 1, 101, 0), new ScheduleAptItem(Monday.AddHours(8), 30, "", 2, 101, 0) };

            ModalityTemplateDM dm = new TestSearch(Conf()).ModalityTemplateAdapter.GetSearchDM(Monday, Monday, 1, 101, 1, 1, sets, bookings, Conf(), ignore);

            Assert.Equal("03 08:00-12:00/1 03 13:00-17:00/1 04 08:00-12:00/1 04 13:00-17:00/1", Slots(dm.Schedule));
            byte[] expected = new byte[1440];
            // A byte holds two minutes, the even one in the high nibble, so minutes 600 and 601
            // make 0x11 at byte 300. The first ignored appointment clears minutes 480 to 509, and
            // the second, keyed 2, is expected to remove nothing. The 1440 bytes are days 03 and
            // 04 at 720 bytes each.
            expected[300] = 0x11;
            Assert.Equal(expected, dm.Signatures);
        }

        [Fact]
        public void ResourceGetSearchDM_GivesTheSlotsAndSignatureLessTheAppointmentsToIgnore_OrNullWithoutAScheduleRow()
        {
            SearchDataSets sets = Sets(Template(11));
            Dictionary<DateTime, Dictionary<decimal, string>> bookings = new Dictionary<DateTime, Dictionary<decimal, string>> { [Monday.AddDays(1)] = new Dictionary<decimal, string> { [31] = Signature(481, 600, 601) } };
            List<ScheduleAptItem> ignore = new List<ScheduleAptItem> { new ScheduleAptItem(Monday.AddDays(1).AddHours(10), 2, "", 1, 101, 0) };
            ResourceTemplateClientAdapter adapter = new ResourceTemplateClientAdapter();

            ResourceTemplateDM dm = adapter.GetSearchDM(Monday, Monday.AddDays(1), 31, 101, 7, sets, bookings, ignore, Conf());

            Assert.Equal("03 08:00-12:00/1 03 13:00-17:00/1 04 08:00-12:00/1 04 13:00-17:00/1", Slots(dm.Schedule));
            byte[] expected = new byte[1440];
            // Tuesday starts at byte 720. Minutes 600 and 601 are ignored, and the odd minute 481
            // stays in the low nibble of byte 960.
            expected[720 + 240] = 0x01;
            Assert.Equal(expected, dm.Signatures);
            // No data model is expected for person 30 with code 102, and a null ignore list is
            // accepted.
            Assert.Null(adapter.GetSearchDM(Monday, Monday, 30, 102, 7, sets, bookings, null, Conf()));
        }

        [Fact]
        public void GetStudyDuration_AppliesTheOverrideAndPercentModifier_OnEveryCall()
        {
            SPSDetail detail = new SPSDetail();
            detail.SPS.Rows.Add(1, 401);
            detail.SPS_ITEM.Rows.Add(1);
            detail.SPS_ITEM.Rows.Add(1);
            ModalityDuration durations = new ModalityDuration();
            durations.MODALITY_DURATION_OVERRIDE.Rows.Add(41, 401, 40);

            int first = SchedulerHelperClient.GetStudyDuration(401, null, -1, 41, 10, 50, detail, new SPSCodes(), durations);
            int second = SchedulerHelperClient.GetStudyDuration(401, null, -1, 41, 10, 50, detail, new SPSCodes(), durations);

            // The override of 40 minutes for modality 41 and code 401, raised by the 50 percent
            // modifier, gives 60; the minimum of 10 plays no part. Getting the same result on the
            // second call rules out the modifier landing twice, which would give 90.
            Assert.Equal(60, first);
            Assert.Equal(60, second);
        }

        [Fact]
        public void FindTemplateVersion_PicksTheVersionHoldingTheDay_AndGetScheduleForDayLaysItsItemsOnTheDate()
        {
            ScheduleTemplate template = Template(12);
            template.SCHEDULE_TEMPLATE_VERSION.Rows.Add(13, 12, "N");
            template.SCHEDULE_VERSION_ENABLED_DATE.Rows.Add(13, new DateTime(2000, 3, 1), new DateTime(2000, 3, 31));
            template.SCHEDULE_TEMPLATE_ITEM.Rows.Add(1300, 13, 1, 1, new DateTime(1999, 1, 1, 9, 0, 0), new DateTime(1999, 1, 1, 10, 0, 0), 4);
            template.SCHEDULE_TEMPLATE_ITEM.Rows.Add(1301, 13, 1, 0, new DateTime(1999, 1, 1, 11, 0, 0), new DateTime(1999, 1, 1, 12, 0, 0), 5);
            template.SCHEDULE_TEMPLATE_VERSION.Rows.Add(22, 12, "N");
            template.SCHEDULE_VERSION_ENABLED_DATE.Rows.Add(22, new DateTime(2000, 12, 1), new DateTime(2001, 1, 31));

            // The versions are dated 2000 and still match a 2031 date, so only month and day
            // count. A month after Monday lies in neither range and gives back 12, the template
            // key itself.
            Assert.Equal(13, SchedulerHelperClient.FindTemplateVersion(12, Monday, template));
            Assert.Equal(12, SchedulerHelperClient.FindTemplateVersion(12, Monday.AddMonths(1), template));
            // A range that runs from December into January holds a January date.
            Assert.Equal(22, SchedulerHelperClient.FindTemplateVersion(12, new DateTime(2031, 1, 6), template));

            // Only item 1300, the one with 1 as its fourth value, falls on Monday's default day;
            // item 1301 has 0.
            Assert.Equal("03 09:00-10:00/4", Day(template, Monday, 13));
            // A staff member's day (scheme -1) takes the items of every scheme, and is kept apart
            // from a modality's day in the default scheme.
            Assert.Equal("03 09:00-10:00/4 03 11:00-12:00/5", Day(template, Monday, 13, -1));
            Assert.Equal("03 11:00-12:00/5", Day(template, Monday, 13, 0));
        }

        [Fact]
        public void UpdateAvailabilityCache_DropsTheCachedItemsOfAChangedTemplateDay()
        {
            ScheduleTemplate template = Template(14);
            Store(template);
            // Path.Combine throws on null, so this test needs RIS_DATA_DIR set, whereas the stub
            // would fall back to ris-data.
            string path = Path.Combine(Environment.GetEnvironmentVariable("RIS_DATA_DIR"), "ScheduleTemplate.xml");
            ScheduleTemplate stored = (ScheduleTemplate)RISDataStore.getInstance().getLookupTable("ScheduleTemplate");
            SchedulerHelperClient.InitAvailabilityCache(stored);
            Assert.Equal("03 08:00-12:00/1 03 13:00-17:00/1", Day(stored, Monday, 14));

            template.SCHEDULE_TEMPLATE_ITEM.FindBySCHEDULE_TEMPLATE_ITEM_KEY(1402)["TO_TIME"] = Monday.AddHours(11);
            template.WriteXml(path);
            // The stub keeps each copy it reads under its path and last write time. Moving the
            // time a minute on keeps a quick rewrite from reusing the key of the copy read before.
            File.SetLastWriteTime(path, File.GetLastWriteTime(path).AddMinutes(1));
            ScheduleTemplate changed = (ScheduleTemplate)RISDataStore.getInstance().getLookupTable("ScheduleTemplate");
            SchedulerHelperClient.UpdateAvailabilityCache(changed);

            // Only the 8:00 slot, whose item 1402 now ends at 11:00, is expected to change.
            Assert.Equal("03 08:00-11:00/1 03 13:00-17:00/1", Day(changed, Monday, 14));
        }

        [Fact]
        public void RemoveAppointmentsFromSignature_TakesOutEachMinuteOfTheAppointment()
        {
            // Range(480, 31) runs to minute 510. Minutes 480 and 481 share byte 240 as 0x11, and
            // minute 510, even and alone, gives 0x10 at byte 255.
            byte[] signature = SearchHelper.ConvertStringToSignature(Signature(Range(480, 31)));
            Assert.Equal(0x11, signature[240]);
            Assert.Equal(0x10, signature[255]);

            // The appointment covers minutes 481 to 510, leaving 480 alone in the high nibble of
            // byte 240 of a one-day, 720-byte signature.
            SchedulerHelperClient.RemoveAppointmentsFromSignature(signature, [new ScheduleAptItem(Monday.AddHours(8).AddMinutes(1), 30, "", 1, 101, 0)]);

            byte[] expected = new byte[720];
            expected[240] = 0x10;
            Assert.Equal(expected, signature);
        }

        [Fact]
        public void GetSpsCodesByOrder_PutsSeriesCodesInSequenceOrderAndAppendsTheRest()
        {
            StudySeries series = new StudySeries();
            series.STUDY_SERIES_ITEM.Rows.Add(9, 3, 201);
            series.STUDY_SERIES_ITEM.Rows.Add(9, 1, 202);
            series.STUDY_SERIES_ITEM.Rows.Add(9, 2, 203);
            series.STUDY_SERIES_ITEM.Rows.Add(9, 4, 299);
            series.STUDY_SERIES_ITEM.Rows.Add(8, 0, 204);
            Store(series);
            SPSDetail detail = new SPSDetail();
            // The requested procedure points at series 9; code 204 lies in series 8, and code 299
            // has no SPS.
            detail.REQUESTED_PROCEDURE.Rows.Add(9);
            detail.SPS.Rows.Add(1, 201, 3);
            detail.SPS.Rows.Add(2, 204);
            detail.SPS.Rows.Add(3, 202, 1);
            detail.SPS.Rows.Add(4, 203, 2);

            SPSIdentifier[] ordered = new TestSearch(Conf()).SpsCodesByOrder(detail);

            // The series codes follow their sequence 1, 2, 3, with 299 skipped, and 204 is
            // appended with -1.
            Assert.Equal(new[] { new SPSIdentifier(3, 202, 1), new SPSIdentifier(4, 203, 2), new SPSIdentifier(1, 201, 3), new SPSIdentifier(2, 204, -1) }, ordered);
        }

        [Fact]
        public void ModifySearchParametersBySeries_MovesTheWindowAfterTheFirstAppointment()
        {
            StudySeries series = new StudySeries();
            series.STUDY_SERIES_ITEM.Rows.Add(9, 1, 201, 0, 0, "N");
            series.STUDY_SERIES_ITEM.Rows.Add(9, 2, 202, 60, 240, "Y");
            List<ScheduleAptItem> scheduled = new List<ScheduleAptItem> { new ScheduleAptItem(Monday.AddHours(9), 30, "", 1, 201, 0) };
            TestSearch search = new TestSearch(Conf());
            DateTime start = Monday, end = Monday.AddDays(7);
            decimal seriesKey = -1;
            bool workDaysOnly = false;

            search.ModifyBySeries(series.STUDY_SERIES_ITEM.Select(), scheduled, ref start, ref end, ref seriesKey, 2, ref workDaysOnly);
            // From the 9:00 appointment of code 201, 60 minutes on gives the start of 10:00 and
            // 240 minutes on gives the end of 13:00. The series key becomes 9, and the Y turns
            // work days only on.
            Assert.Equal((Monday.AddHours(10), Monday.AddHours(13), 9m, true), (start, end, seriesKey, workDaysOnly));

            // The search starts no earlier than the end of the patient's last appointment.
            scheduled.Add(new ScheduleAptItem(Monday.AddHours(10), 30, "", 1, 201, 0));
            search.ModifyBySeries(series.STUDY_SERIES_ITEM.Select(), scheduled, ref start, ref end, ref seriesKey, 2, ref workDaysOnly);
            // The added 10:00 appointment ends at 10:30, later than 9:00 plus 60 minutes, so the
            // start moves there.
            Assert.Equal(Monday.AddHours(10).AddMinutes(30), start);
        }

        [Fact]
        public void BuildConflictingAppointments_LeavesOutCancelledExamsAndThoseTheClientScheduled()
        {
            // The exams are set for tomorrow because the stub drops a patient's exams that start
            // before now.
            DateTime tomorrow = DateTime.Now.Date.AddDays(1);
            PatientFutureExams exams = new PatientFutureExams();
            exams.PATIENT_FUTURE_EXAMS.Rows.Add(7, 1, DBNull.Value, 1, tomorrow.AddHours(9), 30);
            exams.PATIENT_FUTURE_EXAMS.Rows.Add(7, 1, DBNull.Value, 9, tomorrow.AddHours(10), 30);
            exams.PATIENT_FUTURE_EXAMS.Rows.Add(7, 1, DBNull.Value, 1, tomorrow.AddHours(11), 20);
            exams.PATIENT_FUTURE_EXAMS.Rows.Add(8, 1, DBNull.Value, 1, tomorrow.AddHours(12), 30);
            Store(exams);
            RISDataStore.getInstance().CurrentlyScheduledAppointments.Add(new ScheduleAptItem(tomorrow.AddHours(11), 20, "", 1, 101, 0));
            try
            {
                ScheduleAptItem conflict = Assert.Single(new TestSearch(Conf()).Conflicts(7));
                // Three exams are expected to be left out: the 10:00 exam with status 9, expected
                // to count as cancelled; the 11:00 exam, which matches the appointment this client
                // scheduled; and patient 8's exam.
                Assert.Equal((tomorrow.AddHours(9), 30), (conflict.StartTime, conflict.Duration));
            }
            finally
            {
                // The data store is one static instance for all tests, so the appointment is
                // removed even when an assertion fails.
                RISDataStore.getInstance().CurrentlyScheduledAppointments.Clear();
            }
        }

        [Fact]
        public void GetSortedSharedModalities_GroupsBySummedPriority_AndMatchesACodeRequestedTwice()
        {
            TestSearch search = new TestSearch(Conf());
            List<List<decimal>> facilities = new List<List<decimal>> { new List<decimal> { 1, 2 }, new List<decimal> { 3 } };

            List<List<decimal[]>> both = search.SortedSharedModalities(facilities, [new SPSIdentifier(1, 101, -1), new SPSIdentifier(2, 102, -1)], ScheduleGroup(1));
            List<List<decimal[]>> twice = search.SortedSharedModalities(facilities, [new SPSIdentifier(1, 101, -1), new SPSIdentifier(2, 101, -1)], ScheduleGroup(1));

            Assert.Equal("3,3 | 1,1 2,2", Groups(both));
            // Every combination uses one modality for both codes, never 1 with 2. Asking for 101
            // twice still matches, and 1,1 then joins 3,3 in the first group.
            Assert.Equal("1,1 3,3 | 2,2", Groups(twice));

            static string Groups(List<List<decimal[]>> groups) => string.Join(" | ", groups.Select(group => string.Join(" ", group.Select(combination => string.Join(",", combination)))));
        }

        [Fact]
        public void GetResourcePriorities_KeepsRowsOfTheModalityLocation_OrNullWhenAPriorityIsMissing()
        {
            SearchDataSets sets = Sets(Template(1));
            TestSearch search = new TestSearch(Conf());

            ResourceIdentifier[] priorities = search.ResourcePriorities(101, new List<decimal> { 30, 31 }, sets.ResourceScheduleSet, 7);

            // Person 30 is expected with priority 1 and an empty location, and person 31 with
            // priority 2 and location 7, the one passed in.
            Assert.Equal("30/1/ 31/2/7", string.Join(" ", priorities.Select(resource => $"{resource.Key}/{resource.Priority}/{resource.ResourceLocationKey}")));
            // One person without a priority, 32, is expected to make the whole answer null.
            Assert.Null(search.ResourcePriorities(101, new List<decimal> { 30, 32 }, sets.ResourceScheduleSet, 7));
        }

        [Fact]
        public void GetModalitySignature_CountsTheBookingsOfEachMinute()
        {
            PatientFutureExams exams = new PatientFutureExams();
            exams.PATIENT_FUTURE_EXAMS.Rows.Add(7, 1, DBNull.Value, 1, Monday.AddHours(8), 30);
            exams.PATIENT_FUTURE_EXAMS.Rows.Add(8, 1, DBNull.Value, 1, Monday.AddHours(8).AddMinutes(15), 30);
            exams.PATIENT_FUTURE_EXAMS.Rows.Add(9, 2, DBNull.Value, 1, Monday.AddHours(9), 30);
            Store(exams);

            Dictionary<DateTime, Dictionary<decimal, string>> signatures = new TestSearch(Conf()).ModalitySignature(Monday.AddHours(14), Monday.AddDays(1).AddHours(9), new List<decimal> { 1 });

            // The window starts at 14:00, yet all of Monday is returned: minutes 480 to 494 have
            // one booking, 495 to 509 have the two overlapping ones, and 510 to 524 have one.
            // Patient 9's exam is on modality 2, which was not asked for. Tuesday has no bookings,
            // and in that case the stub adds no entry.
            Assert.Equal(new string('0', 480) + new string('1', 15) + new string('2', 15) + new string('1', 15) + new string('0', 915), signatures[Monday][1]);
            Assert.Empty(signatures[Monday.AddDays(1)]);
        }

        [Fact]
        public void GetSPSPreparationTime_GivesTheCodesPreparationTimeOrZero()
        {
            SPSCodes codes = new SPSCodes();
            codes.SPS_CODE.Rows.Add(101, DBNull.Value, 15);
            codes.SPS_CODE.Rows.Add(102, 30, DBNull.Value);
            TestSearch search = new TestSearch(Conf());

            // Code 101 has 15 in its third value. Code 102 has 30 only in its second value, and
            // code 199 has no row, so both are expected as 0.
            Assert.Equal(new[] { 15, 0, 0 }, new[] { search.PreparationTime(101, codes), search.PreparationTime(102, codes), search.PreparationTime(199, codes) });
        }
    }
}
