using System;

namespace Prime.Interface
{
    /// <summary>
    /// Wrapper around platform-specific Share/Social Networking mechanisms.
    /// Support sharing for email, google etc
    /// </summary>
    public interface IShareHelper
    {
        /// <summary>
        /// Shares an item to email process on user's device
        /// </summary>
        /// <param name="Title"></param>
        /// <param name="Description"></param>
        /// <param name="ImageUrl"></param>
        /// <param name="SourceName"></param>
        /// <returns></returns>
        Boolean ShareItemAsEmail(String Title, String Description, String ImageUrl, String SourceName);

        /// <summary>
        /// Shares an item to text messaging process on user's device
        /// </summary>
        /// <param name="Title"></param>
        /// <param name="Description"></param>
        /// <param name="ImageUrl"></param>
        /// <param name="SourceName"></param>
        /// <returns></returns>
        Boolean ShareItemAsText(String Title, String Description, String ImageUrl, String SourceName);
    }
}
