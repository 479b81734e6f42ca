namespace Scheduling.DataModel.SearchDM
{
    /// <summary>
    /// A requested procedure: two are equal when SPS, code and series sequence all are.
    /// </summary>
    public record SPSIdentifier(decimal SPS_ID, decimal SPS_CODE_KEY, decimal SPS_SERIES_SEQUENCE_ID);

    public class ModalityIdentifier
    {
        public decimal Key { get; set; }
        public int Priority { get; set; }
    }

    public class ResourceIdentifier
    {
        public decimal Key { get; set; }
        public int Priority { get; set; }
        public decimal? ResourceLocationKey { get; set; }
    }
}
