/*
 * Declares the typed data sets the search reads, each a TypedDataSet whose tables are its own
 * DataTable properties. Each table class passes its table name, and for some a primary key column,
 * to TypedTable, which builds one column per property of its row class, typed as that property.
 * The XYZColumn properties and the row properties find their column by the member's own name, so a
 * row property, its XYZColumn and the column must keep the same spelling. A row property throws
 * when its column holds DBNull, since Get<T> only casts, so the IsXNull methods are the check to
 * make first.
 */
using System;
using System.Data;

namespace Velneto.RISr2.Datastore.WebReference
{
    /// <summary>
    /// Its two tables are created by property initializers, which run before the TypedDataSet
    /// constructor and so are already set when it adds every DataTable property to Tables;
    /// assigning them in a constructor body instead would leave both out of the set.
    /// </summary>
    public class Modality : TypedDataSet
    {
        public MODALITYDataTable MODALITY { get; } = new MODALITYDataTable();
        public MODALITY_AVAILABLE_EXCEPTIONDataTable MODALITY_AVAILABLE_EXCEPTION { get; } = new MODALITY_AVAILABLE_EXCEPTIONDataTable();

        /// <summary>
        /// The primary key MODALITY_KEY keeps keys unique, so adding a second row with the same key
        /// throws a ConstraintException, and it is the column FindByMODALITY_KEY searches.
        /// </summary>
        public class MODALITYDataTable() : TypedTable<MODALITYRow>("MODALITY", "MODALITY_KEY")
        {
            /// <summary>
            /// Column() receives the member name MODALITY_KEYColumn through CallerMemberName and
            /// strips the ending to look up MODALITY_KEY; a renamed property would look up a name
            /// that is not a column and get null.
            /// </summary>
            public DataColumn MODALITY_KEYColumn => Column();
            public DataColumn CODEColumn => Column();
            public DataColumn ACTIVEColumn => Column();
            public DataColumn OPEN_DATEColumn => Column();
            public DataColumn CLOSE_DATEColumn => Column();
            public DataColumn RESOURCE_LOCATION_KEYColumn => Column();
            public DataColumn FACILITY_KEYColumn => Column();
            /// <summary>
            /// Uses the primary key set in the constructor and returns null when no row has that
            /// key.
            /// </summary>
            public MODALITYRow FindByMODALITY_KEY(decimal MODALITY_KEY) => (MODALITYRow)Rows.Find(MODALITY_KEY);
        }

        /// <summary>
        /// NewRowFromBuilder creates rows through Activator.CreateInstance with one DataRowBuilder,
        /// so every row class needs this single-argument constructor for its table to create rows.
        /// </summary>
        public class MODALITYRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal MODALITY_KEY => Get<decimal>();
            public string CODE => Get<string>();
            public string ACTIVE => Get<string>();
            public DateTime OPEN_DATE => Get<DateTime>();
            public DateTime CLOSE_DATE => Get<DateTime>();
            public decimal RESOURCE_LOCATION_KEY => Get<decimal>();
            public decimal FACILITY_KEY => Get<decimal>();
            /// <summary>
            /// These are methods, not properties, so TypedTable's reflection over the row's
            /// properties does not turn them into columns.
            /// </summary>
            public bool IsCLOSE_DATENull() => IsNull("CLOSE_DATE");
            public bool IsRESOURCE_LOCATION_KEYNull() => IsNull("RESOURCE_LOCATION_KEY");
        }

        /// <summary>
        /// Passes no primary key, so rows may repeat and the table has no Find method; several
        /// exceptions for one modality are simply several rows.
        /// </summary>
        public class MODALITY_AVAILABLE_EXCEPTIONDataTable() : TypedTable<MODALITY_AVAILABLE_EXCEPTIONRow>("MODALITY_AVAILABLE_EXCEPTION")
        {
            public DataColumn MODALITY_KEYColumn => Column();
            public DataColumn FROM_DATEColumn => Column();
            public DataColumn TO_DATEColumn => Column();
            public DataColumn AVAILABILITY_INDICATOR_KEYColumn => Column();
        }

        public class MODALITY_AVAILABLE_EXCEPTIONRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal MODALITY_KEY => Get<decimal>();
            public DateTime FROM_DATE => Get<DateTime>();
            public DateTime TO_DATE => Get<DateTime>();
            public decimal AVAILABILITY_INDICATOR_KEY => Get<decimal>();
        }
    }

    public class StudySeries : TypedDataSet
    {
        public STUDY_SERIES_ITEMDataTable STUDY_SERIES_ITEM { get; } = new STUDY_SERIES_ITEMDataTable();

        /// <summary>
        /// No primary key, so nothing stops two items with the same series key and sequence id.
        /// </summary>
        public class STUDY_SERIES_ITEMDataTable() : TypedTable<STUDY_SERIES_ITEMRow>("STUDY_SERIES_ITEM")
        {
            public DataColumn STUDY_SERIES_KEYColumn => Column();
            public DataColumn SEQUENCE_IDColumn => Column();
            public DataColumn SPS_CODE_KEYColumn => Column();
            public DataColumn MINIMUM_MINUTES_BEFOREColumn => Column();
            public DataColumn MAXIMUM_MINUTES_AFTERColumn => Column();
            public DataColumn ONLY_ON_NORMAL_WORK_DAYColumn => Column();
        }

        public class STUDY_SERIES_ITEMRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal STUDY_SERIES_KEY => Get<decimal>();
            public decimal SEQUENCE_ID => Get<decimal>();
            public decimal SPS_CODE_KEY => Get<decimal>();
            public decimal MINIMUM_MINUTES_BEFORE => Get<decimal>();
            public decimal MAXIMUM_MINUTES_AFTER => Get<decimal>();
            /// <summary>
            /// Stored as a string flag, not a bool; the example fills the other flag columns of
            /// these tables with "Y".
            /// </summary>
            public string ONLY_ON_NORMAL_WORK_DAY => Get<string>();
        }
    }

    /// <summary>
    /// SPS rows, SPS_ITEM rows tied to them only by an equal SPS_ID, and REQUESTED_PROCEDURE rows
    /// carrying a series key; no table here has a primary key and no relation is declared between
    /// them.
    /// </summary>
    public class SPSDetail : TypedDataSet
    {
        public SPSDataTable SPS { get; } = new SPSDataTable();
        public SPS_ITEMDataTable SPS_ITEM { get; } = new SPS_ITEMDataTable();
        public REQUESTED_PROCEDUREDataTable REQUESTED_PROCEDURE { get; } = new REQUESTED_PROCEDUREDataTable();

        /// <summary>
        /// No primary key and no Find method, so an SPS is located by scanning or selecting on
        /// SPS_ID.
        /// </summary>
        public class SPSDataTable() : TypedTable<SPSRow>("SPS")
        {
            public DataColumn SPS_IDColumn => Column();
            public DataColumn SPS_CODE_KEYColumn => Column();
            public DataColumn SERIES_SEQUENCE_IDColumn => Column();
            public DataColumn DURATIONColumn => Column();
            public DataColumn MODALITY_KEYColumn => Column();
            public DataColumn DURATION_MODIFIERColumn => Column();
        }

        public class SPSRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SPS_ID => Get<decimal>();
            public decimal SPS_CODE_KEY => Get<decimal>();
            public decimal SERIES_SEQUENCE_ID => Get<decimal>();
            public decimal DURATION => Get<decimal>();
            public decimal MODALITY_KEY => Get<decimal>();
            public decimal DURATION_MODIFIER => Get<decimal>();
            /// <summary>
            /// Four of the six columns can be null, as in the example's SPS row where only SPS_ID
            /// and SPS_CODE_KEY are set; each has its own check.
            /// </summary>
            public bool IsSERIES_SEQUENCE_IDNull() => IsNull("SERIES_SEQUENCE_ID");
            public bool IsDURATIONNull() => IsNull("DURATION");
            public bool IsMODALITY_KEYNull() => IsNull("MODALITY_KEY");
            public bool IsDURATION_MODIFIERNull() => IsNull("DURATION_MODIFIER");
        }

        public class SPS_ITEMDataTable() : TypedTable<SPS_ITEMRow>("SPS_ITEM")
        {
            public DataColumn SPS_IDColumn => Column();
        }

        /// <summary>
        /// A single SPS_ID column, so a row says only which SPS it belongs to; repeated SPS_ID
        /// values are allowed, as the example's two items for SPS 1 show.
        /// </summary>
        public class SPS_ITEMRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SPS_ID => Get<decimal>();
        }

        public class REQUESTED_PROCEDUREDataTable() : TypedTable<REQUESTED_PROCEDURERow>("REQUESTED_PROCEDURE")
        {
            public DataColumn STUDY_SERIES_KEYColumn => Column();
        }

        public class REQUESTED_PROCEDURERow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal STUDY_SERIES_KEY => Get<decimal>();
            public bool IsSTUDY_SERIES_KEYNull() => IsNull("STUDY_SERIES_KEY");
        }
    }

    public class SPSCodes : TypedDataSet
    {
        public SPS_CODEDataTable SPS_CODE { get; } = new SPS_CODEDataTable();

        /// <summary>
        /// Keyed on SPS_CODE_KEY, so codes are unique and FindBySPS_CODE_KEY can look one up; an
        /// empty SPS_CODE table, as the example passes, makes every lookup return null.
        /// </summary>
        public class SPS_CODEDataTable() : TypedTable<SPS_CODERow>("SPS_CODE", "SPS_CODE_KEY")
        {
            public DataColumn SPS_CODE_KEYColumn => Column();
            public DataColumn DURATIONColumn => Column();
            public DataColumn PREPARATION_TIMEColumn => Column();
            public SPS_CODERow FindBySPS_CODE_KEY(decimal SPS_CODE_KEY) => (SPS_CODERow)Rows.Find(SPS_CODE_KEY);
        }

        public class SPS_CODERow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SPS_CODE_KEY => Get<decimal>();
            public decimal DURATION => Get<decimal>();
            public decimal PREPARATION_TIME => Get<decimal>();
            /// <summary>
            /// DURATION and PREPARATION_TIME may both be null, so a code row need not carry either
            /// value.
            /// </summary>
            public bool IsDURATIONNull() => IsNull("DURATION");
            public bool IsPREPARATION_TIMENull() => IsNull("PREPARATION_TIME");
        }
    }

    public class ModalityDuration : TypedDataSet
    {
        public MODALITY_DURATION_OVERRIDEDataTable MODALITY_DURATION_OVERRIDE { get; } = new MODALITY_DURATION_OVERRIDEDataTable();

        /// <summary>
        /// No primary key: more than one override row for the same modality and code pair can
        /// exist, and finding one means selecting on both columns.
        /// </summary>
        public class MODALITY_DURATION_OVERRIDEDataTable() : TypedTable<MODALITY_DURATION_OVERRIDERow>("MODALITY_DURATION_OVERRIDE")
        {
            public DataColumn MODALITY_KEYColumn => Column();
            public DataColumn SPS_CODE_KEYColumn => Column();
            public DataColumn DURATIONColumn => Column();
        }

        public class MODALITY_DURATION_OVERRIDERow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal MODALITY_KEY => Get<decimal>();
            public decimal SPS_CODE_KEY => Get<decimal>();
            public decimal DURATION => Get<decimal>();
        }
    }

    public class ModalityScheduleGroup : TypedDataSet
    {
        public MODALITY_SCHEDULEDataTable MODALITY_SCHEDULE { get; } = new MODALITY_SCHEDULEDataTable();

        /// <summary>
        /// Each row pairs a modality with an SPS code inside a schedule group, naming a template
        /// and a priority; without a key the same pair can be listed twice.
        /// </summary>
        public class MODALITY_SCHEDULEDataTable() : TypedTable<MODALITY_SCHEDULERow>("MODALITY_SCHEDULE")
        {
            public DataColumn MODALITY_SCHEDULE_GROUP_KEYColumn => Column();
            public DataColumn MODALITY_KEYColumn => Column();
            public DataColumn SPS_CODE_KEYColumn => Column();
            public DataColumn SCHEDULE_TEMPLATE_KEYColumn => Column();
            public DataColumn PRIORITYColumn => Column();
        }

        public class MODALITY_SCHEDULERow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal MODALITY_SCHEDULE_GROUP_KEY => Get<decimal>();
            public decimal MODALITY_KEY => Get<decimal>();
            public decimal SPS_CODE_KEY => Get<decimal>();
            public decimal SCHEDULE_TEMPLATE_KEY => Get<decimal>();
            public decimal PRIORITY => Get<decimal>();
        }
    }

    public class ResourceSchedule : TypedDataSet
    {
        public RESOURCE_SCHEDULEDataTable RESOURCE_SCHEDULE { get; } = new RESOURCE_SCHEDULEDataTable();

        /// <summary>
        /// SearchDataSets sorts this table by person then code in a DataView when
        /// ResourceScheduleSet is assigned; the view reads the current rows of this same table, so
        /// rows added later also show in it.
        /// </summary>
        public class RESOURCE_SCHEDULEDataTable() : TypedTable<RESOURCE_SCHEDULERow>("RESOURCE_SCHEDULE")
        {
            public DataColumn RESOURCE_PERSON_KEYColumn => Column();
            public DataColumn SPS_CODE_KEYColumn => Column();
            public DataColumn SCHEDULE_TEMPLATE_KEYColumn => Column();
            public DataColumn PRIORITYColumn => Column();
            public DataColumn RESOURCE_LOCATION_KEYColumn => Column();
        }

        public class RESOURCE_SCHEDULERow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal RESOURCE_PERSON_KEY => Get<decimal>();
            public decimal SPS_CODE_KEY => Get<decimal>();
            public decimal SCHEDULE_TEMPLATE_KEY => Get<decimal>();
            public decimal PRIORITY => Get<decimal>();
            public decimal RESOURCE_LOCATION_KEY => Get<decimal>();
            /// <summary>
            /// RESOURCE_LOCATION_KEY is the one nullable column here; the example leaves it DBNull.
            /// </summary>
            public bool IsRESOURCE_LOCATION_KEYNull() => IsNull("RESOURCE_LOCATION_KEY");
        }
    }

    /// <summary>
    /// The staff locations; the search reads no table of it.
    /// </summary>
    public class ResourceLocations : TypedDataSet
    {
    }

    public class Holiday : TypedDataSet
    {
        public HOLIDAYDataTable HOLIDAY { get; } = new HOLIDAYDataTable();

        /// <summary>
        /// HOLIDAY_DATE has no key, so a date can be listed more than once, and ACTIVE is a string
        /// flag.
        /// </summary>
        public class HOLIDAYDataTable() : TypedTable<HOLIDAYRow>("HOLIDAY")
        {
            public DataColumn HOLIDAY_DATEColumn => Column();
            public DataColumn ACTIVEColumn => Column();
        }

        public class HOLIDAYRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public DateTime HOLIDAY_DATE => Get<DateTime>();
            public string ACTIVE => Get<string>();
        }
    }

    /// <summary>
    /// SCHEDULE_EXCEPTION rows name a modality, scheme, group, date and code;
    /// SCHEDULE_EXCEPTION_ITEM rows attach time ranges to them by SCHEDULE_EXCEPTION_KEY alone,
    /// with no declared relation or key.
    /// </summary>
    public class ScheduleException : TypedDataSet
    {
        public SCHEDULE_EXCEPTIONDataTable SCHEDULE_EXCEPTION { get; } = new SCHEDULE_EXCEPTIONDataTable();
        public SCHEDULE_EXCEPTION_ITEMDataTable SCHEDULE_EXCEPTION_ITEM { get; } = new SCHEDULE_EXCEPTION_ITEMDataTable();

        public class SCHEDULE_EXCEPTIONDataTable() : TypedTable<SCHEDULE_EXCEPTIONRow>("SCHEDULE_EXCEPTION")
        {
            public DataColumn SCHEDULE_EXCEPTION_KEYColumn => Column();
            /// <summary>
            /// This column is MODALITY, not MODALITY_KEY as in the other tables, and the row
            /// property carries the same name, so filters must use MODALITY.
            /// </summary>
            public DataColumn MODALITYColumn => Column();
            public DataColumn SCHEDULE_SCHEME_KEYColumn => Column();
            public DataColumn SCHEDULE_GROUP_KEYColumn => Column();
            public DataColumn EXCEPTION_DATEColumn => Column();
            public DataColumn SPS_CODE_KEYColumn => Column();
        }

        public class SCHEDULE_EXCEPTIONRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SCHEDULE_EXCEPTION_KEY => Get<decimal>();
            public decimal MODALITY => Get<decimal>();
            public decimal SCHEDULE_SCHEME_KEY => Get<decimal>();
            public decimal SCHEDULE_GROUP_KEY => Get<decimal>();
            public DateTime EXCEPTION_DATE => Get<DateTime>();
            public decimal SPS_CODE_KEY => Get<decimal>();
            /// <summary>
            /// Of the six columns only SCHEDULE_GROUP_KEY has a null check.
            /// </summary>
            public bool IsSCHEDULE_GROUP_KEYNull() => IsNull("SCHEDULE_GROUP_KEY");
        }

        public class SCHEDULE_EXCEPTION_ITEMDataTable() : TypedTable<SCHEDULE_EXCEPTION_ITEMRow>("SCHEDULE_EXCEPTION_ITEM")
        {
            public DataColumn SCHEDULE_EXCEPTION_KEYColumn => Column();
            public DataColumn FROM_TIMEColumn => Column();
            public DataColumn TO_TIMEColumn => Column();
            public DataColumn AVAILABILITY_INDICATOR_KEYColumn => Column();
        }

        public class SCHEDULE_EXCEPTION_ITEMRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SCHEDULE_EXCEPTION_KEY => Get<decimal>();
            public DateTime FROM_TIME => Get<DateTime>();
            public DateTime TO_TIME => Get<DateTime>();
            public decimal AVAILABILITY_INDICATOR_KEY => Get<decimal>();
        }
    }

    public class AvailabilityIndicator : TypedDataSet
    {
        public AVAILABILITY_INDICATORDataTable AVAILABILITY_INDICATOR { get; } = new AVAILABILITY_INDICATORDataTable();

        /// <summary>
        /// No primary key or Find method; the example hands SearchDataSets an empty
        /// AvailabilityIndicator set, so a search may be given this table with no rows.
        /// </summary>
        public class AVAILABILITY_INDICATORDataTable() : TypedTable<AVAILABILITY_INDICATORRow>("AVAILABILITY_INDICATOR")
        {
            public DataColumn AVAILABILITY_INDICATOR_KEYColumn => Column();
            public DataColumn ALLOW_DAYS_IN_ADVANCEColumn => Column();
            public DataColumn ALLOW_N_NEXT_DAYSColumn => Column();
        }

        public class AVAILABILITY_INDICATORRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal AVAILABILITY_INDICATOR_KEY => Get<decimal>();
            public decimal ALLOW_DAYS_IN_ADVANCE => Get<decimal>();
            public decimal ALLOW_N_NEXT_DAYS => Get<decimal>();
        }
    }

    /// <summary>
    /// Three tables make up a template: versions of a template, the date ranges each version is
    /// enabled in, and the items of a version per day of week and scheme.
    /// </summary>
    public class ScheduleTemplate : TypedDataSet
    {
        public SCHEDULE_TEMPLATE_ITEMDataTable SCHEDULE_TEMPLATE_ITEM { get; } = new SCHEDULE_TEMPLATE_ITEMDataTable();
        public SCHEDULE_TEMPLATE_VERSIONDataTable SCHEDULE_TEMPLATE_VERSION { get; } = new SCHEDULE_TEMPLATE_VERSIONDataTable();
        public SCHEDULE_VERSION_ENABLED_DATEDataTable SCHEDULE_VERSION_ENABLED_DATE { get; } = new SCHEDULE_VERSION_ENABLED_DATEDataTable();

        /// <summary>
        /// Keyed on SCHEDULE_TEMPLATE_ITEM_KEY, so item keys must be unique across all versions;
        /// SearchDataSets views this table sorted by version, day and scheme for modalities and by
        /// version and day for staff.
        /// </summary>
        public class SCHEDULE_TEMPLATE_ITEMDataTable() : TypedTable<SCHEDULE_TEMPLATE_ITEMRow>("SCHEDULE_TEMPLATE_ITEM", "SCHEDULE_TEMPLATE_ITEM_KEY")
        {
            public DataColumn SCHEDULE_TEMPLATE_ITEM_KEYColumn => Column();
            public DataColumn SCHEDULE_TEMPLATE_VERSION_KEYColumn => Column();
            public DataColumn DAY_OF_WEEKColumn => Column();
            public DataColumn SCHEDULE_SCHEME_KEYColumn => Column();
            public DataColumn FROM_TIMEColumn => Column();
            public DataColumn TO_TIMEColumn => Column();
            public DataColumn AVAILABILITY_INDICATOR_KEYColumn => Column();
            public SCHEDULE_TEMPLATE_ITEMRow FindBySCHEDULE_TEMPLATE_ITEM_KEY(decimal SCHEDULE_TEMPLATE_ITEM_KEY) => (SCHEDULE_TEMPLATE_ITEMRow)Rows.Find(SCHEDULE_TEMPLATE_ITEM_KEY);
        }

        public class SCHEDULE_TEMPLATE_ITEMRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SCHEDULE_TEMPLATE_ITEM_KEY => Get<decimal>();
            public decimal SCHEDULE_TEMPLATE_VERSION_KEY => Get<decimal>();
            /// <summary>
            /// DAY_OF_WEEK is a decimal; the example fills values 0 to 6.
            /// </summary>
            public decimal DAY_OF_WEEK => Get<decimal>();
            public decimal SCHEDULE_SCHEME_KEY => Get<decimal>();
            /// <summary>
            /// FROM_TIME and TO_TIME are full DateTimes, although the example sets them on one
            /// fixed day for every day of week.
            /// </summary>
            public DateTime FROM_TIME => Get<DateTime>();
            public DateTime TO_TIME => Get<DateTime>();
            public decimal AVAILABILITY_INDICATOR_KEY => Get<decimal>();
        }

        /// <summary>
        /// No key, so one template can have several versions; DEFAULT_VERSION is a string flag.
        /// </summary>
        public class SCHEDULE_TEMPLATE_VERSIONDataTable() : TypedTable<SCHEDULE_TEMPLATE_VERSIONRow>("SCHEDULE_TEMPLATE_VERSION")
        {
            public DataColumn SCHEDULE_TEMPLATE_VERSION_KEYColumn => Column();
            public DataColumn SCHEDULE_TEMPLATE_KEYColumn => Column();
            public DataColumn DEFAULT_VERSIONColumn => Column();
        }

        public class SCHEDULE_TEMPLATE_VERSIONRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SCHEDULE_TEMPLATE_VERSION_KEY => Get<decimal>();
            public decimal SCHEDULE_TEMPLATE_KEY => Get<decimal>();
            public string DEFAULT_VERSION => Get<string>();
        }

        /// <summary>
        /// A version may have several enabled ranges, one row each; FROM_DATE and TO_DATE have no
        /// null check.
        /// </summary>
        public class SCHEDULE_VERSION_ENABLED_DATEDataTable() : TypedTable<SCHEDULE_VERSION_ENABLED_DATERow>("SCHEDULE_VERSION_ENABLED_DATE")
        {
            public DataColumn SCHEDULE_TEMPLATE_VERSION_KEYColumn => Column();
            public DataColumn FROM_DATEColumn => Column();
            public DataColumn TO_DATEColumn => Column();
        }

        public class SCHEDULE_VERSION_ENABLED_DATERow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SCHEDULE_TEMPLATE_VERSION_KEY => Get<decimal>();
            public DateTime FROM_DATE => Get<DateTime>();
            public DateTime TO_DATE => Get<DateTime>();
        }
    }

    public class ScheduleScheme : TypedDataSet
    {
        public SCHEDULE_SCHEMEDataTable SCHEDULE_SCHEME { get; } = new SCHEDULE_SCHEMEDataTable();

        /// <summary>
        /// DEFAULT_FLAG is a string flag; with no key, more than one scheme could carry it.
        /// </summary>
        public class SCHEDULE_SCHEMEDataTable() : TypedTable<SCHEDULE_SCHEMERow>("SCHEDULE_SCHEME")
        {
            public DataColumn SCHEDULE_SCHEME_KEYColumn => Column();
            public DataColumn DEFAULT_FLAGColumn => Column();
        }

        public class SCHEDULE_SCHEMERow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal SCHEDULE_SCHEME_KEY => Get<decimal>();
            public string DEFAULT_FLAG => Get<string>();
        }
    }

    public class ResourceAvailableException : TypedDataSet
    {
        public RESOURCE_AVAILABLE_EXCEPTIONDataTable RESOURCE_AVAILABLE_EXCEPTION { get; } = new RESOURCE_AVAILABLE_EXCEPTIONDataTable();

        /// <summary>
        /// The staff column is PERSON_KEY here, not RESOURCE_PERSON_KEY as in RESOURCE_SCHEDULE,
        /// though the example puts the same staff key in both.
        /// </summary>
        public class RESOURCE_AVAILABLE_EXCEPTIONDataTable() : TypedTable<RESOURCE_AVAILABLE_EXCEPTIONRow>("RESOURCE_AVAILABLE_EXCEPTION")
        {
            public DataColumn PERSON_KEYColumn => Column();
            public DataColumn FROM_DATEColumn => Column();
            public DataColumn TO_DATEColumn => Column();
            public DataColumn AVAILABILITY_INDICATOR_KEYColumn => Column();
        }

        public class RESOURCE_AVAILABLE_EXCEPTIONRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal PERSON_KEY => Get<decimal>();
            public DateTime FROM_DATE => Get<DateTime>();
            public DateTime TO_DATE => Get<DateTime>();
            public decimal AVAILABILITY_INDICATOR_KEY => Get<decimal>();
        }
    }

    public class PatientFutureExams : TypedDataSet
    {
        public PATIENT_FUTURE_EXAMSDataTable PATIENT_FUTURE_EXAMS { get; } = new PATIENT_FUTURE_EXAMSDataTable();

        /// <summary>
        /// One row per exam with no key, so a patient can have any number; MODALITY_KEY and
        /// PERSON_KEY link it to a modality and a staff member by value only.
        /// </summary>
        public class PATIENT_FUTURE_EXAMSDataTable() : TypedTable<PATIENT_FUTURE_EXAMSRow>("PATIENT_FUTURE_EXAMS")
        {
            public DataColumn PATIENT_KEYColumn => Column();
            public DataColumn MODALITY_KEYColumn => Column();
            public DataColumn PERSON_KEYColumn => Column();
            public DataColumn STATUS_KEYColumn => Column();
            public DataColumn START_DATETIMEColumn => Column();
            public DataColumn DURATIONColumn => Column();
        }

        public class PATIENT_FUTURE_EXAMSRow(DataRowBuilder builder) : TypedRow(builder)
        {
            public decimal PATIENT_KEY => Get<decimal>();
            public decimal MODALITY_KEY => Get<decimal>();
            public decimal PERSON_KEY => Get<decimal>();
            public decimal STATUS_KEY => Get<decimal>();
            public DateTime START_DATETIME => Get<DateTime>();
            public decimal DURATION => Get<decimal>();
            /// <summary>
            /// PERSON_KEY may be null, so an exam need not name a staff member.
            /// </summary>
            public bool IsPERSON_KEYNull() => IsNull("PERSON_KEY");
        }
    }
}
