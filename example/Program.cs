// The caller's part: a small data set for the data store stand-in, then a search built for two
// procedures, three days of a staff member's availability and one study duration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SchedulingClientAdapter;
using SchedulingDataModel.DataModel;
using SchedulingDataModel.DataModel.SearchDM;
using Velneto.RISr2.Configuration;
using Velneto.RISr2.Datastore;
using Velneto.RISr2.Datastore.WebReference;

// Creates an empty folder under the temp path and publishes its full path as RIS_DATA_DIR before
// any file is written there.
string dataDir = Directory.CreateTempSubdirectory("ris-data").FullName;
Environment.SetEnvironmentVariable("RIS_DATA_DIR", dataDir);
DateTime monday = new DateTime(2027, 3, 1);

Modality modality = new Modality();
// Columns in order: key, code, active flag, open date, no close date, location 7, facility 100;
// the ints convert to the decimal columns.
modality.MODALITY.Rows.Add(1, "CT1", "Y", monday.AddYears(-1), DBNull.Value, 7, 100);
modality.MODALITY.Rows.Add(2, "CT2", "Y", monday.AddYears(-1), DBNull.Value, 7, 100);
ScheduleScheme scheme = new ScheduleScheme();
scheme.SCHEDULE_SCHEME.Rows.Add(1, "Y");
PatientFutureExams exams = new PatientFutureExams();
// Two exams of patient 500 on modality 1 with person 30, the staff member searched below: 30
// minutes at 09:00 on the first day and 45 at 14:00 on the second.
exams.PATIENT_FUTURE_EXAMS.Rows.Add(500, 1, 30, 1, monday.AddHours(9), 30);
exams.PATIENT_FUTURE_EXAMS.Rows.Add(501, 1, 30, 1, monday.AddDays(1).AddHours(14), 45);
foreach (System.Data.DataSet set in new System.Data.DataSet[] { modality, scheme, exams })
    set.WriteXml(Path.Combine(dataDir, set.DataSetName + ".xml"));

// Indicator keys 1, 2 and 3 are the available, unavailable and holiday defaults; template items
// use 1, the staff exception uses 2, and scheme 1 matches the scheme row above.
SystemConfiguration conf = new SystemConfiguration { MinimumStudyDuration = 10, DefAvailIndKey = 1, DefUnAvailIndKey = 2, DefHolidayIndKey = 3, scheduleTemplateDefaultScheme = 1 };

ModalityScheduleGroup scheduleGroup = new ModalityScheduleGroup();
// Columns are group, modality, code, template and priority: modality 1 takes codes 101 and 102,
// modality 2 only 101 at priority 2.
scheduleGroup.MODALITY_SCHEDULE.Rows.Add(1, 1, 101, 1, 1);
scheduleGroup.MODALITY_SCHEDULE.Rows.Add(1, 1, 102, 1, 1);
scheduleGroup.MODALITY_SCHEDULE.Rows.Add(1, 2, 101, 1, 2);
FullSearchClient search = (FullSearchClient)new FullSearchClientAdapter().GetFullSearch(new decimal[] { 101, 102 }, 1, scheduleGroup, new decimal[] { 1, 2 }, false, conf);
foreach (KeyValuePair<decimal, List<decimal>> entry in search.ModalityStudyMap)
    Console.WriteLine($"modality {entry.Key}: SPS codes {string.Join(", ", entry.Value)}");
foreach (KeyValuePair<decimal, List<decimal>> entry in search.ModFacilityMap)
    Console.WriteLine($"facility {entry.Key}: modalities {string.Join(", ", entry.Value)}");

ScheduleTemplate template = new ScheduleTemplate();
template.SCHEDULE_TEMPLATE_VERSION.Rows.Add(1, 1, "Y");
template.SCHEDULE_VERSION_ENABLED_DATE.Rows.Add(1, new DateTime(2027, 1, 1), new DateTime(2027, 12, 31));
// Morning 08:00 to 12:00 and afternoon 13:00 to 17:00 for day values 0 to 6; keys 2*day and
// 2*day+1 run 0 to 13 with no repeat, as the primary key needs.
for (int day = 0; day < 7; day++)
{
    template.SCHEDULE_TEMPLATE_ITEM.Rows.Add(2 * day, 1, day, 1, monday.AddHours(8), monday.AddHours(12), 1);
    template.SCHEDULE_TEMPLATE_ITEM.Rows.Add(2 * day + 1, 1, day, 1, monday.AddHours(13), monday.AddHours(17), 1);
}
ResourceSchedule resourceSchedule = new ResourceSchedule();
resourceSchedule.RESOURCE_SCHEDULE.Rows.Add(30, 101, 1, 1, DBNull.Value);
ResourceAvailableException resourceExceptions = new ResourceAvailableException();
// Person 30 is marked with indicator 2, the unavailable default, from 10:00 to 11:00 on the third
// day.
resourceExceptions.RESOURCE_AVAILABLE_EXCEPTION.Rows.Add(30, monday.AddDays(2).AddHours(10), monday.AddDays(2).AddHours(11), 2);
// Assigning ScheduleTemplateSet and ResourceScheduleSet also builds the sorted views the adapters
// read, so they must be these typed sets.
SearchDataSets dataSets = new SearchDataSets { ScheduleTemplateSet = template, ResourceScheduleSet = resourceSchedule, ResourceAvailableException = resourceExceptions, AvailabilityIndicatorSet = new AvailabilityIndicator() };

Dictionary<DateTime, Dictionary<decimal, string>> staffBookings = RISDataStore.getInstance().LoadResourceBookingSummary(monday, 2, new List<decimal> { 30 });
ResourceTemplateDM staff = new ResourceTemplateClientAdapter().GetSearchDM(monday, monday.AddDays(2), 30, 101, -1, dataSets, staffBookings, null, conf);
foreach (ScheduleAvailibiltyIndicator slot in staff.Schedule)
    Console.WriteLine($"staff 30: {slot.StartTime:yyyy-MM-dd HH:mm} to {slot.EndTime:HH:mm}, indicator {slot.Availibility_Indicator}");
for (int day = 0; day < 3; day++)
{
    // Each day is 720 bytes holding two minutes each, so both nibbles summed over a day give its
    // booked minute counts; a 30-minute booking counted once per minute is 15 bytes of 0x11, 2
    // each, so 30.
    int bookedMinutes = staff.Signatures.Skip(720 * day).Take(720).Sum(b => (b >> 4) + (b & 0xF));
    Console.WriteLine($"staff 30 on {monday.AddDays(day):yyyy-MM-dd}: {bookedMinutes} booked minutes");
}

SPSDetail spsDetail = new SPSDetail();
spsDetail.SPS.Rows.Add(1, 101, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
spsDetail.SPS_ITEM.Rows.Add(1);
spsDetail.SPS_ITEM.Rows.Add(1);
ModalityDuration durations = new ModalityDuration();
durations.MODALITY_DURATION_OVERRIDE.Rows.Add(1, 101, 40);
int duration = SchedulerHelperClient.GetStudyDuration(101, null, -1, 1, conf.MinimumStudyDuration, 50, spsDetail, new SPSCodes(), durations);
Console.WriteLine($"SPS 101 on modality 1: {duration} minutes (override 40, two items at 50 %)");
