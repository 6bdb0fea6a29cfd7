namespace Prime.ReaderEngine
{
    /// <summary>
    /// Defines the available Image Sources
    /// </summary>
    public enum PublisherTypes
    {
        /// <summary>
        /// The values are spaced by ten; 50 is skipped before Pinterest.
        /// </summary>
        Pub_Unknown = 0,
        Pub_500px = 10,
        Pub_Flickr = 20,
        Pub_Smugmug = 30,
        Pub_Instagram = 40,
        Pub_Pinterest = 60,
        Pub_Tumblr = 70,
        /// <summary>
        /// Not a publisher: the first follow-feed ID, from which SourceIDs are publisher items.
        /// </summary>
        Twitter = 5000,
    }
}
