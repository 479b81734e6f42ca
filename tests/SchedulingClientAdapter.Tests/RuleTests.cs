/*
 * Pins down the rules under the jobs in JobTests: which blocks and exceptions replace or split a
 * modality's template day, and how the availability indicator changes with distance from today. It
 * also covers the scheme fallback, durations of code and modality pairs, manual-only modalities,
 * and which staff are dropped by location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchedulingDataModel.DataModel.SearchDM;
using Scheduling.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using Velneto.RISr2.Datastore.WebReference;
using Xunit;
using static SchedulingClientAdapter.Tests.TestData;

namespace SchedulingClientAdapter.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds modality 1's data model for code 101 with no bookings and nothing to ignore. It
        /// prints only Monday's slots, since the model also covers the next day.
        /// </summary>
        private static string ModalityDays(SearchDataSets sets)
        {
            ModalityTemplateDM dm = new TestSearch(Conf()).ModalityTemplateAdapter.GetSearchDM(Monday, Monday, 1, 101, 1, 1, sets, new Dictionary<DateTime, Dictionary<decimal, string>>(), Conf(), null);
            return Slots(dm.Schedule.Where(slot => slot.StartTime.Date == Monday));
        }

        [Fact]
        public void AHolidayAndAClosedModalityDayEachGiveOneWholeDayBlock()
        {
            SearchDataSets sets = Sets(Template(18));
            ((Holiday)sets.HolidaySet).HOLIDAY.Rows.Add(Monday, "Y");
            Assert.Equal("03 00:00-23:59/3", ModalityDays(sets));

            // The close date itself is closed.
            ((Modality)sets.ModalitySet).MODALITY.FindByMODALITY_KEY(1)["CLOSE_DATE"] = Monday;
            // The holiday row stays, yet a modality on its close date is expected to show
            // indicator 2, not the holiday's 3.
            Assert.Equal("03 00:00-23:59/2", ModalityDays(sets));
        }

        [Theory]
        [InlineData("07:00", "13:00", 2, "03 07:00-13:00/2 03 13:00-17:00/1")]
        [InlineData("07:00", "09:00", 2, "03 07:00-09:00/2 03 09:00-12:00/1 03 13:00-17:00/1")]
        [InlineData("11:00", "12:30", 2, "03 08:00-11:00/1 03 11:00-12:30/2 03 13:00-17:00/1")]
        [InlineData("09:00", "10:00", 2, "03 08:00-09:00/1 03 09:00-10:00/2 03 10:00-12:00/1 03 13:00-17:00/1")]
        [InlineData("09:00", "10:00", 0, "03 08:00-12:00/1 03 13:00-17:00/1")]
        public void AModalityExceptionCutsTheSlotsItOverlaps_UnlessTransparent(string from, string to, int indicator, string expected)
        {
            SearchDataSets sets = Sets(Template(15));
            ((Modality)sets.ModalitySet).MODALITY_AVAILABLE_EXCEPTION.Rows.Add(1, Monday + TimeSpan.Parse(from), Monday + TimeSpan.Parse(to), indicator);

            // The template day is 8:00-12:00 and 13:00-17:00 at indicator 1. An exception replaces
            // the part of a slot it covers and keeps its own times even into the gap, so
            // 9:00-10:00 splits 8:00-12:00 into three. Indicator 0 leaves the day unchanged.
            Assert.Equal(expected, ModalityDays(sets));
        }

        [Fact]
        public void ScheduleExceptionsOfTheGroupSchemeAndCodeCutTheDay()
        {
            SearchDataSets sets = Sets(Template(19));
            ScheduleException exceptions = (ScheduleException)sets.ScheduleException;
            exceptions.SCHEDULE_EXCEPTION.Rows.Add(1, 1, 1, DBNull.Value, Monday, 101);
            exceptions.SCHEDULE_EXCEPTION.Rows.Add(2, 1, 1, 2, Monday, 101);
            exceptions.SCHEDULE_EXCEPTION_ITEM.Rows.Add(1, new DateTime(1999, 1, 1, 14, 0, 0), new DateTime(1999, 1, 1, 15, 0, 0), 5);
            exceptions.SCHEDULE_EXCEPTION_ITEM.Rows.Add(2, new DateTime(1999, 1, 1, 9, 0, 0), new DateTime(1999, 1, 1, 10, 0, 0), 5);

            // The exception with a null fourth value cuts out 14:00-15:00 at indicator 5; the one
            // with 2 there is expected to leave 9:00-10:00 alone.
            Assert.Equal("03 08:00-12:00/1 03 13:00-14:00/1 03 14:00-15:00/5 03 15:00-17:00/1", ModalityDays(sets));
        }

        [Fact]
        public void AllowNextDaysAndAllowDaysInAdvanceIndicatorsChangeWithTheDistanceFromToday()
        {
            ScheduleTemplate template = Template(16);
            SystemConfiguration conf = Conf();
            conf.DefAvailIndKey = 4;
            DateTime today = DateTime.Now.Date;
            Dictionary<decimal, decimal> none = new Dictionary<decimal, decimal>(), two = new Dictionary<decimal, decimal> { [1] = 2 }, three = new Dictionary<decimal, decimal> { [1] = 3 };

            Assert.EndsWith("/1", Day(template, today.AddDays(1), 16, 1, conf, none, two));
            Assert.EndsWith("/2", Day(template, today.AddDays(2), 16, 1, conf, none, two));
            Assert.EndsWith("/1", Day(template, today.AddDays(2), 16, 1, conf, three, none));
            Assert.EndsWith("/4", Day(template, today.AddDays(3), 16, 1, conf, three, none));
            // Both maps are keyed by 1. Alone, the second map's 2 gives indicator 2 from two days
            // ahead, and the first map's 3 gives the default 4 from three days ahead. With both
            // maps, at three days, indicator 2 is expected.
            Assert.EndsWith("/2", Day(template, today.AddDays(3), 16, 1, conf, three, two));
        }

        [Fact]
        public void ASchemeWithNoItemsFallsBackToTheDefaultScheme()
        {
            ScheduleScheme schemes = new ScheduleScheme();
            schemes.SCHEDULE_SCHEME.Rows.Add(4, "N");
            schemes.SCHEDULE_SCHEME.Rows.Add(5, "Y");
            schemes.SCHEDULE_SCHEME.Rows.Add(6, "N");
            Store(schemes);

            // Of the three stored schemes, only 5 is flagged Y, and the template built with 5 is
            // still expected to give the plain two slots.
            Assert.Equal("03 08:00-12:00/1 03 13:00-17:00/1", Day(Template(17, 5), Monday, 17));
        }

        [Fact]
        public void TheDurationCacheKeepsCodeAndModalityPairsApart()
        {
            SPSDetail detail = new SPSDetail();
            detail.SPS.Rows.Add(1, 1);
            detail.SPS.Rows.Add(2, 12);
            ModalityDuration durations = new ModalityDuration();
            durations.MODALITY_DURATION_OVERRIDE.Rows.Add(23, 1, 40);
            durations.MODALITY_DURATION_OVERRIDE.Rows.Add(3, 12, 70);

            Assert.Equal(40, SchedulerHelperClient.GetStudyDuration(1, null, -1, 23, 10, 0, detail, new SPSCodes(), durations));
            // Written one after the other, code 1 with modality 23 and code 12 with modality 3
            // both read 123, yet each pair is expected to keep its own override, 40 and 70.
            Assert.Equal(70, SchedulerHelperClient.GetStudyDuration(12, null, -1, 3, 10, 0, detail, new SPSCodes(), durations));
        }

        [Fact]
        public void ManualOnlyModalitiesAreLeftOutUnlessAskedFor()
        {
            TestSearch search = new TestSearch(Conf());
            Assert.Empty(search.Modalities(new decimal[] { 1, 3 }, 103, ScheduleGroup(1)));

            search.IncludeManualOnlyModalities = true;
            ModalityIdentifier manual = Assert.Single(search.Modalities(new decimal[] { 1, 3 }, 103, ScheduleGroup(1)));
            // Modality 1 never takes code 103, and modality 3 does so only once manual-only
            // modalities are included, at priority -1.
            Assert.Equal((3m, -1), (manual.Key, manual.Priority));
        }

        [Fact]
        public void GetPersonKeysToDelete_KeepsStaffOfTheModalityLocation_OrOnlyThoseWithNoLocation()
        {
            SearchDataSets sets = Sets(Template(1));
            TestSearch search = new TestSearch(Conf());
            List<decimal> persons = new List<decimal> { 30, 31, 32 };

            // With the data of the priorities test, person 30 has no location and person 31 has
            // location 7. At location 7 both stay, while with -1 only person 30, having no
            // location, is kept; person 32 goes both times.
            Assert.Equal(new List<decimal> { 32 }, search.PersonKeysToDelete(7, 101, persons, sets));
            Assert.Equal(new List<decimal> { 31, 32 }, search.PersonKeysToDelete(-1, 101, persons, sets));
        }
    }
}
