/*
 * Shared UI helpers: they look up localized strings, build file names from device fields, and
 * format speeds, sizes, elapsed and remaining times and firmware versions as text. The static
 * constructor merges StringConstants.xaml into the application's resources on first use of the
 * class. Every method that calls StringResource therefore needs Application.Current to exist and
 * the key to be present.
 */
using System;
using Common;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO;

namespace GUILib
{
    public static class MiscUtils
    {
		/// <summary>
		/// Special firmware value: FwVersionToString shows it as the initial-release text, and
		/// FwCompareVersions ranks it below every other version.
		/// </summary>
		public const int DefaultFwVersion = 0xBBAA;

        static char[] __InvalidPathChars;

        static MiscUtils()
        {
			__InvalidPathChars = Path.GetInvalidFileNameChars();
			System.Windows.ResourceDictionary stringResources = new ResourceDictionary();
			stringResources.Source = new Uri("GUILib;component/StringConstants.xaml", UriKind.RelativeOrAbsolute);
			Application.Current.Resources.MergedDictionaries.Add(stringResources);
		}
		
		internal static String StringResource(string resName)
		{
            // FindResource searches the application resources, including the merged dictionary; a
            // missing key throws instead of returning null.
            return (string)Application.Current.FindResource(resName);
		}
		
		internal static String StringResource(string resName, params object[] args)
		{
            // The resource text is used as a composite format string and filled from args.
            return string.Format((string)Application.Current.FindResource(resName), args);
		}

        /// <summary>
        /// Returns 0 for a missing file; FileShare.ReadWrite lets it read the length of a file that
        /// another process still has open for writing.
        /// </summary>
        public static Int64 FileSize(String fn)
        {
            if (!File.Exists(fn)) {
                return 0;
            }
            using (FileStream f = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                return f.Length;
            }
        }

        /// <summary>
        /// Appends one character at a time and turns each character not allowed in a file name into
        /// an underscore, so appending "a/b" gives "a_b".
        /// </summary>
        public static String PathValidAppend(String source, String append)
		{
            for (int i = 0; i < append.Length; i++) {
                if (Array.IndexOf(__InvalidPathChars, append[i]) != -1) {
                    source += "_";
                }
                else {
                    source += append[i];
                }
            }
            return source;
		}

        /// <summary>
        /// Builds prefix and model, then "_" plus revision and "_" plus serial only when those are
        /// non-empty, then the ending, cleaning each part. For example, prefix "log_", model "X:1",
        /// empty revision, serial "9" and ending ".txt" give "log_X_1_9.txt".
        /// </summary>
        public static String GetValidFileName(String model, String serial, String revision, String prefix, String ending)
        {
            String result = "";
            result = PathValidAppend(result, prefix);
            result = PathValidAppend(result, model);
            if (revision != "") {
                result += "_";
                result = PathValidAppend(result, revision);
            }
            if (serial != "") {
                result += "_";
                result = PathValidAppend(result, serial);
            }
            return PathValidAppend(result, ending);
        }

		/// <summary>
		/// Picks the largest binary unit the speed exceeds and prints the value with no decimals;
		/// 3,145,728 B/s becomes 3 with the MBytes_Per_Second text, and exactly 0 prints "0" with
		/// no unit.
		/// </summary>
		public static string SpeedToString(double SpeedBps)
		{
			if (SpeedBps > 1024.0 * 1024.0 * 1024.0) {
                return String.Format("{0:N0} {1}", (SpeedBps / (1024.0 * 1024.0 * 1024.0)), MiscUtils.StringResource("GBytes_Per_Second"));
			}
			else if (SpeedBps > 1024.0 * 1024.0) {
                return String.Format("{0:N0} {1}", (SpeedBps / (1024.0 * 1024.0)), MiscUtils.StringResource("MBytes_Per_Second"));
			}
			else if (SpeedBps > 1024.0) {
                return String.Format("{0:N0} {1}", (SpeedBps / 1024.0), MiscUtils.StringResource("KBytes_Per_Second"));
			} else if (SpeedBps == 0) {
                return String.Format("{0:N0}", SpeedBps);
			}
			else {
                return String.Format("{0:N0} {1}", SpeedBps, MiscUtils.StringResource("Bytes_Per_Second"));
			}
		}

        public static string SpeedToString(Int64 SpeedBps)
        {
            return SpeedToString((double)SpeedBps);
        }

		/// <summary>
		/// Uses decimal units and integer division, so the value is truncated: 1,500,000,000 bytes
		/// shows as 1 with the GBytes text.
		/// </summary>
		public static string CapacityToString(UInt64 CapacityBytes)
		{
			if (CapacityBytes > 1000 * 1000 * 1000) {
                return String.Format("{0:N0} {1}", (CapacityBytes / (1000 * 1000 * 1000)), MiscUtils.StringResource("GBytes"));
			}
			else if (CapacityBytes > 1000 * 1000) {
                return String.Format("{0:N0} {1}", (CapacityBytes / (1000 * 1000)), MiscUtils.StringResource("MBytes"));
			}
			else if (CapacityBytes > 1000) {
                return String.Format("{0:N0} {1}", (CapacityBytes / (1000)), MiscUtils.StringResource("KBytes"));
			}
			else {
                return String.Format("{0:N0} {1}", CapacityBytes, MiscUtils.StringResource("Bytes"));
			}
		}

		/// <summary>
		/// Anything under a minute, including a date in the future, reads as one minute ago. After
		/// that the text shows whole minutes up to an hour, whole hours below 8 hours, and then the
		/// culture's short date and time. For example, 90 minutes ago gives the 1_hour_ago text.
		/// </summary>
		public static string RelativeTime(DateTime date) 
		{
			DateTime now = DateTime.Now;
			TimeSpan span = now.Subtract(date);			
			if ( span.TotalSeconds < 60 ) 
			{
				return MiscUtils.StringResource("1_minute_ago");
			}
			else if ( span.TotalMinutes < 60 ) 
			{
				if ((int)span.TotalMinutes == 1)
				{
					return MiscUtils.StringResource("1_minute_ago");
				}
				
                return String.Format("{0:N0} {1}", (int)span.TotalMinutes, MiscUtils.StringResource("minutes_ago"));
			}
			else if ( span.TotalHours < 8 ) 
			{
				if ((int)span.TotalHours == 1)
				{
					return MiscUtils.StringResource("1_hour_ago");
				}
				
                return String.Format("{0:N0} {1}", (int)span.TotalHours, MiscUtils.StringResource("hours_ago"));
			}
			else 
			{
				return date.ToShortDateString() + " " + date.ToShortTimeString();
			}
		}




        /// <summary>
        /// Depth-first search: each child is tested and then searched through before its next
        /// sibling. The first match in that order is returned, or null if there is none.
        /// </summary>
        public static childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // Search immediate children first (breadth-first)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child != null && child is childItem)
                    return (childItem)child;

                childItem childOfChild = FindVisualChild<childItem>(child);
                if (childOfChild != null)
                    return childOfChild;
            }

            return null;
        }

		public static string FwVersionToString(int fwVersion)
		{
			if (fwVersion == DefaultFwVersion)
			{
                return MiscUtils.StringResource("Initial_release");
			}
			else
			{				
				// The major version is the second byte and the minor version the low byte, both
				// printed in hex: 0x0102 gives "1.2" and 0x0A10 gives "A.10".
				byte fwMinor = (byte)(fwVersion & 0xFF);
				byte fwMajor = (byte)((fwVersion >> 8) & 0xff);

					return string.Format("{0:X}.{1:X}", fwMajor, fwMinor);
			}
		}

		/// <summary>
		/// Returns 0 for equal values, 1 when the first version is newer and -1 when it is older.
		/// The default version loses to any other; the rest compare the major byte first, then the
		/// minor byte.
		/// </summary>
		public static int FwCompareVersions(int fwVersion1, int fwVersion2)
		{
			byte fwMinorVersion1 = (byte)(fwVersion1 & 0xFF);
			byte fwMajorVersion1 = (byte)((fwVersion1 >> 8) & 0xff);

			byte fwMinorVersion2 = (byte)(fwVersion2 & 0xFF);
			byte fwMajorVersion2 = (byte)((fwVersion2 >> 8) & 0xff);

			if ((fwVersion1 == fwVersion2))
			{
				return 0;
			}
			else if (fwVersion2 == DefaultFwVersion)
			{
				return 1;
			}
			else if (fwVersion1 == DefaultFwVersion)
			{
				return -1;
			}
			else if (fwMajorVersion1 > fwMajorVersion2)
			{
				return 1;
			}
			else if ((fwMajorVersion1 == fwMajorVersion2) && (fwMinorVersion1 > fwMinorVersion2))
			{
				return 1;
			}
			else return -1;
		}

        public static string SecondsToString(int secondsLeft)
        {
            // Splits a count of seconds into hh:mm:ss without capping hours at 24: 3725 gives
            // "01:02:05" and 360000 gives "100:00:00".
            int seconds = secondsLeft % 60;
            secondsLeft = secondsLeft / 60;
            int minutes = secondsLeft % 60;
            secondsLeft = secondsLeft / 60;
            int hours = secondsLeft;
            return String.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
        }

        public static string EstimatedSecondsToString(Int64 secondsLeft)
        {
            long seconds = secondsLeft % 60;
            secondsLeft /= 60;
            long minutes = secondsLeft % 60;
            secondsLeft /= 60;
            long hours = secondsLeft;

			string sec_str = MiscUtils.StringResource("second(s)");
			string hrs_str = MiscUtils.StringResource("hour(s)");
			string min_str = MiscUtils.StringResource("minute(s)");

			// The generic "(s)" labels serve every language except en-US or no override, where
			// singular or plural is chosen for each count.
			if (String.IsNullOrEmpty(LanguageOverride.Language) || (LanguageOverride.Language == "en-US"))
			{
				if (hours == 1) 
				{
					hrs_str = MiscUtils.StringResource("hour");
				}
				else 
				{
					hrs_str = MiscUtils.StringResource("hours");
				}

				if (seconds == 1) 
				{
					sec_str = MiscUtils.StringResource("second");
				}
				else 
				{
					sec_str = MiscUtils.StringResource("seconds");
				}

				if (minutes == 1)
				{
					min_str = MiscUtils.StringResource("minute");
				}
				else 
				{
					min_str = MiscUtils.StringResource("minutes");
				}
			}

				
			
			
			
			// Shows at most two units and drops seconds once minutes are shown: 3725 seconds gives
			// 1 with the hour text, then 2 with the minutes text.
			if (hours > 0)
			{
				return String.Format("{0:N0} {2}, {1:N0} {3}", hours, minutes, hrs_str, min_str);
			}
			else if (minutes > 0) 
			{
				return String.Format("{0:N0} {1}", minutes, min_str);
			}
			else
			{
				return String.Format("{0:N0} {1}", seconds, sec_str);
			}
		}
    }
}
