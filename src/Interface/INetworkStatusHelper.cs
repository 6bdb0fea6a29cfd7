using System;

namespace Prime.Interface
{
    /// <summary>
    /// Helps manage user network status changes without making Prime.ViewModels
    /// platform dependent.
    /// </summary>
    public interface INetworkStatusHelper
    {
        /// <summary>
        /// Returns true if internet is available, else false
        /// </summary>
        /// <returns></returns>
        Boolean IsInternetAvailable();

    }
}
