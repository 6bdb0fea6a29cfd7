using System;

namespace Prime.Interface
{
    /// <summary>
    /// Usefuly for PCL code to talk to
    /// platform specific data stores
    /// </summary>
    public interface ISettingsStore
    {
        /// <summary>
        /// Indicates if the specified key exists in data store
        /// </summary>
        /// <param name="Key"></param>
        /// <returns>true if key exists, false if not</returns>
        Boolean ContainsKey(String Key);

        /// <summary>
        /// Returns the specified value or default from data store
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Key"></param>
        /// <param name="DefaultValue"></param>
        /// <returns>Value</returns>
        T GetKeyValueOrDefault<T>(String Key, T DefaultValue);

        /// <summary>
        /// Returns the specified value from data store
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Key"></param>
        /// <returns>Value</returns>
        T GetKeyValue<T>(String Key);

        /// <summary>
        /// Removes the specified key from data store
        /// </summary>
        /// <param name="Key"></param>
        /// <returns>true if successful, false if not</returns>
        Boolean RemoveKey(String Key);

        /// <summary>
        /// Saves the specified key value pair into data store
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Key">Desired Key</param>
        /// <param name="Value">Desired Value</param>
        /// <returns>true if successful, false if not</returns>
        Boolean SetKeyValue<T>(String Key, T Value);

        /// <summary>
        /// Adds the specified key value pair into data store
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Key">Desired Key</param>
        /// <param name="Value">Desired Value</param>
        /// <returns>true if successful, false if not</returns>
        Boolean AddKeyValue<T>(String Key, T Value);

    }
}
