namespace Prime.ReaderEngine
{
    /// <summary>
    /// Gives the publisher of a type. Any value has one, numbers read back from stored rows
    /// included.
    /// </summary>
    public static class PublisherFactory
    {
        public static PublisherBase GetPublisher(PublisherTypes PublisherType)
        {
            switch (PublisherType)
            {
                case PublisherTypes.Pub_Instagram:
                    return new PubInstagram();
                case PublisherTypes.Pub_Pinterest:
                    return new PubPinterest();
                default:
                    string name = PublisherType.ToString().Replace("Pub_", "");
                    return new PublisherBase(PublisherType, name, (name + "  ").Substring(0, 2).ToUpper());
            }
        }
    }
}
