// Stand-in for the Unity engine (UnityEngine): only PlayerPrefs and Time, the parts this library
// calls. PlayerPrefs keeps its values in a file in the working directory; Time.time counts the
// seconds since the program started.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// String preferences, read from PlayerPrefs.json at first use and written back by Save, so a
    /// restarted program reads what Save wrote.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";

        private static readonly object _sync = new object();
        private static Dictionary<string, string> _values;

        public static string GetString(string key, string defaultValue)
        {
            lock (_sync)
            {
                string value;
                return Values.TryGetValue(key, out value) ? value : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (_sync)
            {
                Values[key] = value;
            }
        }

        public static void Save()
        {
            lock (_sync)
            {
                File.WriteAllText(FileName, JsonConvert.SerializeObject(Values));
            }
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values == null)
                {
                    _values = File.Exists(FileName)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FileName))
                        : new Dictionary<string, string>();
                }
                return _values;
            }
        }
    }

    public static class Time
    {
        private static readonly DateTime _start = Process.GetCurrentProcess().StartTime;

        /// <summary>
        /// Seconds since the program started.
        /// </summary>
        public static float time
        {
            get { return (float)(DateTime.Now - _start).TotalSeconds; }
        }
    }
}
