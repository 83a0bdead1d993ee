namespace MWP_API
{
    /// <summary>The number of rows in each table a database upgrade can keep.</summary>
    public class MWPdatabaseMetrics
    {
        public int FriendsCount { get; set; }
        public int BlackCount { get; set; }
        public int CorpusCount { get; set; }
        public int CacheCount { get; set; }
    }
}
