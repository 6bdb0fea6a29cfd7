/*
 * Persists app preferences and run state as key/value pairs in a shared ISettingsStore and exposes
 * them as typed properties. Each getter reads through GetValueOrDefault, so a missing key yields
 * that property's default. Each setter writes through AddOrUpdateValue and then calls Save. The
 * static IsolatedStore must be assigned before any member is used, and because it is static, every
 * AppSettings instance reads and writes the same store. Several settings keep an index into a
 * static array rather than the value itself, and some booleans and times are kept as strings and
 * parsed on read.
 */
using System;

using Prime.Interface;
using System.Linq;

namespace Prime
{
	public class AppSettings
	{
        public readonly static short MaxFollowings = 50;

        // Should sync with the strings used in Settings.xaml
        public static readonly string[] CutOffPeriods = { "1 Month", "2 Months", "3 Months" };

		public static readonly string[] CanFollowSites = { "Instagram" };

        public static readonly string[] AlertTypesList = { "All new items", "Pinned searches only" };

		/// <summary>
		/// Static, so it stays null until assigned, and every member below dereferences it.
		/// </summary>
		public static ISettingsStore IsolatedStore;
        private const string CutOffPeriodSettingKeyName = "CutOffPeriod";
        private const string LastViewedFeedIDKeyName = "LastViewedFeedID";
        private const string LastAgentRunTimeName = "LastAgentRunTimeSetting";
        private const string LastAppRunTimeName = "LastAppRunTimeSetting";
        private const string CurrentPageKeyName = "CurrentPage";
        private const string MaxItemsPerFeedKeyName = "MaxItemsPerFeed";
        private const string PageSizeKeyName = "PageSize";
        private const string BGStatusKeyName = "BGStatusKey";
        private const string CapableOfBGKeyName = "BGCapabilityKey";
        private const string AlertTypeKeyName = "AlertTypeKey";
        private const string ShowBookmarksOnTileName = "ShowBookmarksOnTile";
        private const string LastShownTipIDName = "LastShownTipID";
        private const string NextTileImageIndexName = "NextTileImageIndex";
        private const string AlertsKeyName = "AlertsKey";
        private const string PreviousSearchesKeyName = "PreviousSearches";
        private const string IsFirstRunKeyName = "IsFirstRun";


        /// <summary>
        /// Returned when a key is absent; the index defaults of 0 select the first entry of
        /// CutOffPeriods and MaxItemsPerFeedList.
        /// </summary>
        private const int CutOffPeriodSettingDefault = 0;
        private const string lastRunDefault = null;
        private const short CurrentPageKeyNameDefault = 0;
        private const short PageSizeDefault = 600;
        private const short LastViewedFeedIDDefault = -1;

        //Save the index of the MaxItemsPerFeedList
        private const short MaxItemsPerFeedSettingDefault = 0;

        /// <summary>
        /// MaxItemsPerFeedCount maps the stored index through this array: 0 gives 50, 1 gives 75
        /// and 2 gives 100.
        /// </summary>
        public static readonly short[] MaxItemsPerFeedList = { 50, 75, 100 };

		private const string PreviousSearchDefault = null;
		private const string TrialStartDefault = "";
		/// <summary>
		/// These are stored as strings and read back with bool.Parse, which accepts the
		/// "True"/"False" text that bool.ToString writes.
		/// </summary>
		private const string AlertsDefault = "false";
		private const int AlertTypeDefault = 0;
		private const string BGStatusDefault = "true";
		private const string BGCapabilityDefault = "true";
		private const bool ShowBookmarksOnTileDefault = true;
        private const bool IsFirstRunDefault = true;

        private const int LastShownTipIDDefault = 0;
        private const int NextTileImageIndexDefault = 0;

		public const int MAXBOOKMARKEDITEMS = 300;
		public const int FEEDREFRESHINTERVALMINMINUTES = 3;
		public const int BGFEEDREFRESHINTERVALMINMINUTES = 60;
        public const int FOLLOWFEEDREFRESHINTERVALMINUTES = 180;


		/// <summary>
		/// Checking ContainsKey first makes removing an absent key a no-op.
		/// </summary>
		public void RemoveKey(string Key)
		{
			if (IsolatedStore.ContainsKey(Key))
			{
				IsolatedStore.RemoveKey(Key);
			}
		}


		/// <summary>
		/// Returns true when the key was created or its stored value differed by Equals. Returns
		/// false when the stored value already equals ValueToSet, and then nothing is written. The
		/// property setters below ignore the result.
		/// </summary>
		public bool AddOrUpdateValue<T>(string Key, T ValueToSet)
		{
			bool valueChanged = false;

			// If the key exists
			if (IsolatedStore.ContainsKey(Key))
			{
				// If the value has changed
				if (!IsolatedStore.GetKeyValue<T>(Key).Equals(ValueToSet))
				{
					IsolatedStore.SetKeyValue<T>(Key, ValueToSet);
					valueChanged = true;
				}
			}
			// Otherwise create the key.
			else
			{
				IsolatedStore.AddKeyValue<T>(Key, ValueToSet);
				valueChanged = true;
			}

			return valueChanged;
		}

		/// <summary>
		/// Falls back to defaultValue only when the key is absent; a key that is present is
		/// returned as stored, even if that value is null.
		/// </summary>
		public valueType GetValueOrDefault<valueType>(string Key, valueType defaultValue)
		{
			if (IsolatedStore.ContainsKey(Key))
				return IsolatedStore.GetKeyValue<valueType>(Key);
			else
				return defaultValue;
		}

        public void Save()
        {
        }

        /// <summary>
        /// Stored as DateTime.ToString text and parsed back with DateTime.TryParse; an absent key
        /// or text that does not parse reads as DateTime.MinValue.
        /// </summary>
        public DateTime LastAgentRun
		{
			get
			{
				string settingValueStr = GetValueOrDefault<string>(LastAgentRunTimeName, lastRunDefault);
				if (settingValueStr == null) return DateTime.MinValue;

				DateTime settingValue = DateTime.MinValue;
				if (DateTime.TryParse(settingValueStr, out settingValue))
				{
					return settingValue;
				}
				else
				{
					return DateTime.MinValue;
				}
			}
			set
			{
				AddOrUpdateValue<string>(LastAgentRunTimeName, value.ToString());
				Save();
			}
		}


        public bool IsFirstRun
        {
            get
            {
                return GetValueOrDefault(IsFirstRunKeyName, IsFirstRunDefault);
            }
            set
            {
                AddOrUpdateValue(IsFirstRunKeyName, value);
                Save();
            }
        }

		public bool ShowBookmarksOnTile
		{
			get
			{
				return GetValueOrDefault(ShowBookmarksOnTileName, ShowBookmarksOnTileDefault);
			}
			set
			{
				AddOrUpdateValue(ShowBookmarksOnTileName, value);
				Save();
			}
		}

		public int LastShownTipID
		{
			get
			{
				return GetValueOrDefault(LastShownTipIDName, LastShownTipIDDefault);
			}
			set
			{
				AddOrUpdateValue(LastShownTipIDName, value);
				Save();
			}
		}

		public int NextTileImageIndex
		{
			get
			{
				return GetValueOrDefault(NextTileImageIndexName, NextTileImageIndexDefault);
			}
			set
			{
				// Values of 9 and above wrap to 0, so incrementing from 8 stores 0; negative
				// values are stored unchanged.
				if (value > 8)
				{
					//We provide images only till the Index 8
					value = 0;
				}
				AddOrUpdateValue(NextTileImageIndexName, value);
				Save();
			}
		}


		/// <summary>
		/// Uses the same string round trip as LastAgentRun, with DateTime.MinValue for an absent or
		/// unparsable value.
		/// </summary>
		public DateTime LastAppRun
		{
			get
			{
				string settingValueStr = GetValueOrDefault<string>(LastAppRunTimeName, lastRunDefault);
				if (settingValueStr == null) return DateTime.MinValue;

				DateTime settingValue = DateTime.MinValue;
				if (DateTime.TryParse(settingValueStr, out settingValue))
				{
					return settingValue;
				}
				else
				{
					return DateTime.MinValue;
				}
			}
			set
			{
				AddOrUpdateValue<string>(LastAppRunTimeName, value.ToString());
				Save();
			}
		}

		public bool BGStatus
		{
			get
			{
				string strStatus = GetValueOrDefault(BGStatusKeyName, BGStatusDefault);
				// A stored null reads as true; stored text that is not a boolean word makes
				// bool.Parse throw FormatException.
				if (strStatus == null) return true;

				return bool.Parse(strStatus);
			}
			set
			{
				AddOrUpdateValue(BGStatusKeyName, value.ToString());
				Save();
			}
		}

		public bool DeviceCapableOfBGTasks
		{
			get
			{
				string strStatus = GetValueOrDefault(CapableOfBGKeyName, BGCapabilityDefault);
				if (strStatus == null) return true;

				return bool.Parse(strStatus);
			}
			set
			{
				AddOrUpdateValue(CapableOfBGKeyName, value.ToString());
				Save();
			}
		}

		public bool AlertStatus
		{
			get
			{
				// An absent key parses the default "false", so alerts read as off until set.
				string strStatus = GetValueOrDefault(AlertsKeyName, AlertsDefault);
				return bool.Parse(strStatus);
			}
			set
			{
				AddOrUpdateValue(AlertsKeyName, value.ToString());
				Save();
			}
		}

		/// <summary>
		/// Stored as an index into AlertTypesList: 0 selects the first label and 1 the second.
		/// </summary>
		public int AlertType
		{
			get
			{
				return GetValueOrDefault(AlertTypeKeyName, AlertTypeDefault);
			}
			set
			{
				AddOrUpdateValue(AlertTypeKeyName, value);
				Save();
			}
		}


		public short MaxItemsPerFeedSetting
		{
			get
			{
				return GetValueOrDefault(MaxItemsPerFeedKeyName, MaxItemsPerFeedSettingDefault);
			}
			set
			{
				AddOrUpdateValue(MaxItemsPerFeedKeyName, value);
				Save();
			}
		}

		//As the index is saved, we can use that to return it from the list
		public short MaxItemsPerFeedCount
		{
			get
			{
				short index = MaxItemsPerFeedSetting;

				// A stored index outside 0..2 makes the array access throw
				// IndexOutOfRangeException.
				return MaxItemsPerFeedList[index];
			}
		}

		//Number of items to show per page.. or to load at a time during scrolling
		public short PageSize
		{
			get
			{
                // Fixed at 24; no stored value is read.
                return 24;
			}
		}
        public string PreviousSearches
		{
			get
			{

				return GetValueOrDefault(PreviousSearchesKeyName, PreviousSearchDefault);
			}
			set
			{
				// Assigning null deletes the key instead of storing null, so the getter then
				// returns PreviousSearchDefault; this path returns before Save.
				if (value == null)
				{
					RemoveKey(PreviousSearchesKeyName);
					return;
				}

				AddOrUpdateValue(PreviousSearchesKeyName, value);
				Save();
			}
		}

		public short LastViewedFeedID
		{
			get
			{

				return GetValueOrDefault(LastViewedFeedIDKeyName, LastViewedFeedIDDefault);
			}
			set
			{
				AddOrUpdateValue(LastViewedFeedIDKeyName, value);
				Save();
			}
		}

		//Save the index of the CutoffPeriod
		public short CutOffPeriod
		{
			get
			{

				return GetValueOrDefault<short>(CutOffPeriodSettingKeyName, CutOffPeriodSettingDefault);
			}
			set
			{
				AddOrUpdateValue(CutOffPeriodSettingKeyName, value);
				Save();
			}
		}

		//As the index is saved, we can use that to return the CutOff Period value from the list
		public DateTime CutOffDate
		{
			get
			{
				short index = GetValueOrDefault<short>(CutOffPeriodSettingKeyName, CutOffPeriodSettingDefault);

				// Each index step goes 30 more days back from now. Index 0 gives now minus 30
				// days, 1 gives 60 and 2 gives 90, matching the three CutOffPeriods labels.
				return DateTime.Now.Subtract(new TimeSpan((index + 1) * 30, 0, 0, 0));
			}
		}

		public short CurrentPage
		{
			get
			{
				return GetValueOrDefault(CurrentPageKeyName, CurrentPageKeyNameDefault);
			}
			set
			{
				AddOrUpdateValue(CurrentPageKeyName, value);
				Save();
			}
		}
    }
}
