// Stand-in for the client data store and the RIS server behind it, which are not part of this
// code. It serves the lookup tables from a folder of XML files, one file a typed data set as its
// WriteXml writes it (Modality.xml, ScheduleTemplate.xml, ...), and works every answer out of
// them. The folder is the environment variable RIS_DATA_DIR, else ris-data in the current folder.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SchedulingDataModel.DataModel;
using Velneto.RISr2.Datastore.WebReference;
using Velneto.RISr2.r2Common.Utils;

namespace Velneto.RISr2.Datastore
{
    public abstract class RISDataStore
    {
        private static readonly RISDataStore mInstance = new ServiceWse();

        /// <summary>
        /// The text of each copy read, by file and last write time, to work out later changes from.
        /// </summary>
        protected readonly Dictionary<(string, DateTime), string> mCopies = new Dictionary<(string, DateTime), string>();

        public static RISDataStore getInstance()
        {
            return mInstance;
        }

        /// <summary>
        /// The appointments this client has scheduled and not yet saved.
        /// </summary>
        public List<ScheduleAptItem> CurrentlyScheduledAppointments { get; } = new List<ScheduleAptItem>();

        protected static string PathOf(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("RIS_DATA_DIR") ?? "ris-data", name + ".xml");
        }

        protected static DataSet NewSet(string name)
        {
            return (DataSet)Activator.CreateInstance(typeof(TypedDataSet).Assembly.GetType(typeof(TypedDataSet).Namespace + "." + name));
        }

        /// <summary>
        /// A new instance of the typed data set of that name, read from its file.
        /// </summary>
        public DataSet getLookupTable(string name)
        {
            string path = PathOf(name);
            DateTime updated = File.GetLastWriteTime(path);
            string xml = File.ReadAllText(path);
            mCopies[(path, updated)] = xml;
            DataSet set = NewSet(name);
            set.ReadXml(new StringReader(xml));
            return set;
        }

        public DateTime getLookupTableLastUpdated(string name)
        {
            return File.GetLastWriteTime(PathOf(name));
        }

        public Dictionary<DateTime, Dictionary<decimal, string>> LoadSPSBookingSummary(DateTime start, double days, List<decimal> modalityKeys)
        {
            return LoadBookingSummary(start, days, modalityKeys, "MODALITY_KEY");
        }

        public Dictionary<DateTime, Dictionary<decimal, string>> LoadResourceBookingSummary(DateTime start, double days, List<decimal> personKeys)
        {
            return LoadBookingSummary(start, days, personKeys, "PERSON_KEY");
        }

        /// <summary>
        /// For each day from start to start + days, and each key booked that day, one hex digit a
        /// minute: how many exams not cancelled cover that minute, at most F.
        /// </summary>
        private Dictionary<DateTime, Dictionary<decimal, string>> LoadBookingSummary(DateTime start, double days, List<decimal> keys, string keyColumn)
        {
            PatientFutureExams exams = (PatientFutureExams)getLookupTable(nameof(PatientFutureExams));
            List<string> cancelledStatusKeys = GUIConfiguration.getInstance().CancelledStatusKeys;
            Dictionary<DateTime, Dictionary<decimal, string>> summary = new Dictionary<DateTime, Dictionary<decimal, string>>();
            for (DateTime day = start.Date; day <= start.Date.AddDays(days); day = day.AddDays(1))
            {
                summary[day] = new Dictionary<decimal, string>();
                foreach (decimal key in keys)
                {
                    int[] bookings = new int[1440];
                    foreach (PatientFutureExams.PATIENT_FUTURE_EXAMSRow exam in exams.PATIENT_FUTURE_EXAMS)
                    {
                        if (exam.IsNull(keyColumn) || (decimal)exam[keyColumn] != key || cancelledStatusKeys.Contains(exam.STATUS_KEY.ToString()))
                            continue;
                        double startMinute = (exam.START_DATETIME - day).TotalMinutes;
                        for (int minute = (int)Math.Max(0, startMinute); minute < Math.Min(1440, startMinute + (double)exam.DURATION); minute++)
                            bookings[minute]++;
                    }
                    if (bookings.Any(count => count > 0))
                        summary[day][key] = string.Concat(bookings.Select(count => Math.Min(count, 15).ToString("X")));
                }
            }
            return summary;
        }
    }
}

namespace Velneto.RISr2.Datastore.WebReference
{
    public class ServiceWse : RISDataStore
    {
        /// <summary>
        /// What changed in the set since the copy read at that update time: each table's added
        /// or changed rows, and a table TABLE_DELETED_PKS with the keys of the rows since removed.
        /// With no copy of that time, every row counts as changed.
        /// </summary>
        public DataSet getLookupTable(string name, DateTime since)
        {
            DataSet current = getLookupTable(name);
            DataSet old = NewSet(name);
            if (mCopies.TryGetValue((PathOf(name), since), out string oldXml))
                old.ReadXml(new StringReader(oldXml));
            DataSet delta = NewSet(name);
            foreach (DataTable table in current.Tables)
            {
                DataTable before = old.Tables[table.TableName];
                HashSet<string> unchanged = before.Rows.Cast<DataRow>().Select(row => string.Join("\u001f", row.ItemArray)).ToHashSet();
                foreach (DataRow row in table.Rows)
                {
                    if (!unchanged.Contains(string.Join("\u001f", row.ItemArray)))
                        delta.Tables[table.TableName].ImportRow(row);
                }

                DataColumn key = table.PrimaryKey.FirstOrDefault() ?? table.Columns[0];
                DataTable deleted = delta.Tables.Add(table.TableName + "_DELETED_PKS");
                deleted.Columns.Add(key.ColumnName, key.DataType);
                HashSet<object> keys = table.Rows.Cast<DataRow>().Select(row => row[key]).ToHashSet();
                foreach (DataRow row in before.Rows)
                {
                    if (!keys.Contains(row[key.ColumnName]))
                        deleted.Rows.Add(row[key.ColumnName]);
                }
            }
            return delta;
        }

        /// <summary>
        /// The patient's exams that start from now on.
        /// </summary>
        public PatientFutureExams getPatientsFutureExams(decimal patientKey)
        {
            PatientFutureExams exams = (PatientFutureExams)getLookupTable(nameof(PatientFutureExams));
            foreach (PatientFutureExams.PATIENT_FUTURE_EXAMSRow exam in exams.PATIENT_FUTURE_EXAMS.Where(exam => exam.PATIENT_KEY != patientKey || exam.START_DATETIME < DateTime.Now).ToList())
                exams.PATIENT_FUTURE_EXAMS.Rows.Remove(exam);
            return exams;
        }
    }
}
