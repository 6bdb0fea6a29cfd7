namespace Prime.ReaderEngine
{
    /// <summary>
    /// Supported feed formats
    /// </summary>
    public enum FeedFormat
    {
        /// <summary>
        /// Explicit values, so persisted numbers keep their meaning if members are reordered.
        /// </summary>
        RSS = 0,
        ATOM = 1,
        RDF = 2
    }
}
