/*
 * Key-value settings table with one row per SettingID primary key.
 */
using SQLite;

namespace Prime.DataLayerPCL.Storage
{
    public class ConfigRow
    {
        [PrimaryKey]
        public string SettingID { get; set; }

        public string Value { get; set; }
    }
}
