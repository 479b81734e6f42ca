using System;
using System.Collections.Generic;
using System.Data;
using Velneto.RISr2.Configuration;
using Velneto.RISr2.Datastore.WebReference;

namespace SchedulingDataModel.DataModel.SearchDM
{
    /// <summary>
    /// A modality's availability over a date range: one slot list, and one 720-byte signature per day.
    /// </summary>
    public record ModalityTemplateDM(DateTime StartDateTime, DateTime EndDateTime, byte[] Signatures, List<ScheduleAvailibiltyIndicator> Schedule, SystemConfiguration Conf);

    /// <summary>
    /// A staff member's availability over a date range, laid out as for a modality.
    /// </summary>
    public record ResourceTemplateDM(DateTime StartDateTime, DateTime EndDateTime, byte[] Signatures, List<ScheduleAvailibiltyIndicator> Schedule, SystemConfiguration Conf);

    /// <summary>
    /// The lookup sets a search reads, and the sorted views that the template adapters find rows in.
    /// </summary>
    public class SearchDataSets
    {
        public DataSet ModalityScheduleGroupSet { get; set; }
        public DataSet ModalitySet { get; set; }
        public DataSet HolidaySet { get; set; }
        public DataSet ScheduleException { get; set; }
        public DataSet AvailabilityIndicatorSet { get; set; }
        public DataSet ResourceAvailableException { get; set; }

        public DataSet ScheduleTemplateSet
        {
            get;
            set
            {
                field = value;
                DataTable items = ((ScheduleTemplate)value).SCHEDULE_TEMPLATE_ITEM;
                TemplateVersionItemForModalities = new DataView(items, "", "SCHEDULE_TEMPLATE_VERSION_KEY, DAY_OF_WEEK, SCHEDULE_SCHEME_KEY", DataViewRowState.CurrentRows);
                TemplateVersionItemForResources = new DataView(items, "", "SCHEDULE_TEMPLATE_VERSION_KEY, DAY_OF_WEEK", DataViewRowState.CurrentRows);
            }
        }

        public DataSet ResourceScheduleSet
        {
            get;
            set
            {
                field = value;
                ResourceScheduleForResourcesToDelete = new DataView(((ResourceSchedule)value).RESOURCE_SCHEDULE, "", "RESOURCE_PERSON_KEY, SPS_CODE_KEY", DataViewRowState.CurrentRows);
            }
        }

        public DataView TemplateVersionItemForModalities { get; private set; }
        public DataView TemplateVersionItemForResources { get; private set; }
        public DataView ResourceScheduleForResourcesToDelete { get; private set; }
    }

    public static class SearchHelper
    {
        /// <summary>
        /// 1440 hex digits, one booking count per minute, packed two minutes to a byte: the even
        /// minute in the high nibble, the odd one in the low.
        /// </summary>
        public static byte[] ConvertStringToSignature(string signature)
        {
            return Convert.FromHexString(signature);
        }
    }
}
