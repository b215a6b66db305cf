using System;
using System.IO;
using Newtonsoft.Json;

using MIRIVO.Cross.PerformanceControl;

namespace MIRIVO.Cross.CommonLib.AppData
{
    /// <summary>
    /// The user's mode, slider values and per-mode PL1, kept in a JSON file so that they survive a
    /// restart. The environment variable PERFORMANCE_STORAGE_FILE points the file elsewhere.
    /// </summary>
    public static class PerformanceControlStorageDataHelper
    {
        public static string StorageFilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("PERFORMANCE_STORAGE_FILE")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PerformanceControlStorage.json");
            }
        }

        /// <summary>
        /// Read from the file on every get (defaults while there is none); written on every set, to
        /// a new file that then replaces the old one, so that a loop stopped mid-write leaves the
        /// old file whole.
        /// </summary>
        public static Information StorageInfo
        {
            get
            {
                return File.Exists(StorageFilePath)
                    ? JsonConvert.DeserializeObject<Information>(File.ReadAllText(StorageFilePath))
                    : new Information();
            }
            set
            {
                string newPath = StorageFilePath + ".new";
                File.WriteAllText(newPath, JsonConvert.SerializeObject(value, Formatting.Indented));
                if (File.Exists(StorageFilePath)) { File.Replace(newPath, StorageFilePath, null); }
                else { File.Move(newPath, StorageFilePath); }
            }
        }

        public class Parameter
        {
            public decimal PL1 { get; set; }
            public bool IsAuto { get; set; }
            public int SliderValue { get; set; }
        }

        public class Information
        {
            public PerformanceMode Mode { get; set; }
            public Parameter Default { get; set; } = new Parameter();
            public Parameter Performance { get; set; } = new Parameter();
            public Parameter Cool { get; set; } = new Parameter();
            public Parameter Quiet { get; set; } = new Parameter();

            /// <summary>
            /// Takes the mode and the slider settings of other, and keeps this instance's PL1 values.
            /// </summary>
            public void CloneWithoutPL1(Information other)
            {
                Mode = other.Mode;
                CopyWithoutPL1(other.Default, Default);
                CopyWithoutPL1(other.Performance, Performance);
                CopyWithoutPL1(other.Cool, Cool);
                CopyWithoutPL1(other.Quiet, Quiet);
            }

            private static void CopyWithoutPL1(Parameter from, Parameter to)
            {
                to.IsAuto = from.IsAuto;
                to.SliderValue = from.SliderValue;
            }
        }
    }
}
