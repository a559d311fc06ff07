/*
 * Turns setting strings of the form size=value;size=value into dictionaries keyed by byte size,
 * which serve as BuildPool's per-size wait times and buffer counts. Each getter first loads the
 * default string and then lays the user string on top, so a user entry replaces the default for
 * the same size. If parsing the user string throws, the getter returns whatever it had loaded up
 * to that point.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    public static class FlexibleBufferPoolConfig
    {
        public static Dictionary<int, int> GetNumBuffersBeforeWaitBySize(string numBuffersBeforeWait, string defaultValue)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            FillValuesBySize("NumBuffersBeforeWait", defaultValue, result);

            // An empty user setting leaves only the defaults.
            if (string.IsNullOrEmpty(numBuffersBeforeWait))
            {
                mLog.Info("NumBuffersBeforeWait is empty. Using default values");
                return result;
            }

            try
            {
                // Sizes already present from the defaults are overwritten, and other sizes are
                // added.
                FillValuesBySize("NumBuffersBeforeWait", numBuffersBeforeWait, result);
                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("NumBuffersBeforeWait '{0}' is not valid. Error:'{0}{1}{2}",
                    ex.Message, Environment.NewLine);
                return result;
            }
        }

        /// <summary>
        /// Same layering as GetNumBuffersBeforeWaitBySize; these values end up as the milliseconds
        /// SizeBufferPool passes to Monitor.Wait.
        /// </summary>
        public static Dictionary<int, int> GetWaitTimesBySize(string waitTime, string defaultValue)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            FillValuesBySize("WaitTime", defaultValue, result);

            if (string.IsNullOrEmpty(waitTime))
            {
                mLog.Info("WaitTime is empty. Using default");
                return result;
            }

            try
            {
                FillValuesBySize("WaitTime", waitTime, result);
                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("WaitTime '{0}' is not valid. Using default. Error:'{0}{1}{2}",
                    ex.Message, Environment.NewLine);
                return result;
            }
        }

        public static void FillValuesBySize(
            string settingName, string settingValue, Dictionary<int, int> valuesBySize)
        {
            // Items are split on ';' and each item on '=', dropping empty pieces. Example:
            // "64kb=4;1mb=2;x=3" adds 65536 -> 4 and 1048576 -> 2, and logs and skips x=3.
            string[] items = settingValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < items.Length; i++)
            {
                string[] keyValue = items[i].Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                int size;
                int value;
                // An item without exactly one key and one value, or with a part that fails to
                // parse, is logged and skipped without stopping the loop.
                if (keyValue.Length != 2
                    || !TryParseSize(keyValue[0], out size)
                    || !int.TryParse(keyValue[1], out value))
                {
                    mLog.ErrorFormat("{0} '{1}' is not valid. Ignored", settingName, items[i]);
                    continue;
                }

                // A later item for the same size replaces an earlier one.
                valuesBySize[size] = value;
            }
        }

        /// <summary>
        /// Accepts a plain integer or one ending in kb or mb, in any letter case, as multiples of
        /// 1024 and 1024*1024; for example "2MB" gives 2097152.
        /// </summary>
        static bool TryParseSize(string str, out int value)
        {
            int multiplier = 1;
            if (str.EndsWith("kb", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 1024;
                str = str.Remove(str.Length - "kb".Length);
            }

            if (str.EndsWith("mb", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 1024 * 1024;
                str = str.Remove(str.Length - "mb".Length);
            }

            if (!int.TryParse(str, out value))
            {
                return false;
            }

            value = value * multiplier;
            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
