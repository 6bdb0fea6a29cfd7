using System;

namespace Prime.Interface
{
    /// <summary>
    /// Provides wrapper around platform specific Toast notifications
    /// </summary>
    public interface IToastHelper
    {
        /// <summary>
        /// Fire-and-forget: returns nothing, so callers can't tell whether the toast was shown.
        /// </summary>
        void ShowSimpleToast(String ToastMessage);
    }
}
