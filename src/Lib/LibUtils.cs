/*
 * Reports the device as online on every call; no network state is read.
 */
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;

namespace Prime.Lib
{
    public class LibUtils
    {
        public static bool IsInternetConnected()
        {
            return true;
        }
    }
}
