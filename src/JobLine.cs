namespace BelreVan
{
    // One row of the job table: properties, so a WPF table can bind them.
    public class JobLine
    {
        public string At { get; set; }
        public string Order { get; set; }
        public string What { get; set; }
        public string Result { get; set; }
    }
}
