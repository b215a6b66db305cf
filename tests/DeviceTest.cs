using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

using Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK;
using MIRIVO.Bg.PerformanceControl.Model;
using MIRIVO.Bg.PerformanceControl.Model.Struct;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi;
using MsrAccess;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIRIVO.Bg.PerformanceControl.Tests
{
    /// <summary>
    /// Each test runs on its own copy of stubs/device.json and its own storage file, and reads the log.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected readonly JObject Device = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.json")));
        private readonly string _devicePath = Path.GetTempFileName();
        protected readonly string StoragePath = Path.GetTempFileName();
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _syncLog;
        private readonly TextWriter _stdout = Console.Out;
        private readonly List<PowerControlBase> _started = new List<PowerControlBase>();
        private Thread _program;
        private readonly CommandInput _input = new CommandInput();

        protected DeviceTest()
        {
            File.Delete(StoragePath);
            WriteDevice();
            Environment.SetEnvironmentVariable("DEVICE_FILE", _devicePath);
            Environment.SetEnvironmentVariable("PERFORMANCE_STORAGE_FILE", StoragePath);
            _syncLog = TextWriter.Synchronized(_log);
            Console.SetOut(_syncLog);
        }

        /// <summary> Replaces the file in one step, so that a running loop never reads half of it. </summary>
        protected void WriteDevice()
        {
            File.WriteAllText(_devicePath + ".new", Device.ToString());
            File.Replace(_devicePath + ".new", _devicePath, null);
        }

        protected void Set(string section, string key, JToken value)
        {
            Device[section][key] = value;
            WriteDevice();
        }

        protected void Board(string ssid) => ((JObject)Device["wmi"]["Win32_BaseBoard"])["Product"] = ssid;

        protected string Log
        {
            get { lock (_syncLog) { return _log.ToString(); } }
        }

        protected int Count(string text) => (Log.Length - Log.Replace(text, "").Length) / text.Length;

        /// <summary> The storage file, or null while the loop is rewriting it. </summary>
        protected static PerformanceControlStorageDataHelper.Information Stored()
        {
            try
            {
                return PerformanceControlStorageDataHelper.StorageInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected static byte[] Bios(int type) => new WmiFunctions().BiosWmiCmd_Get(131080, type, null, 0, 128).Result;

        /// <summary> PL1 in watts from the package power-limit register (1/8 W steps in the sample). </summary>
        protected static decimal MsrPL1 => (MsrDriver.Read(0x610) & 0x7FFF) / 8m;

        protected static void WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Starts the algorithm of the device's board as Program joins them, with a fast loop, and
        /// stops the one started before; storage, when given, is written once that one has ended.
        /// </summary>
        protected PowerControlBase Start(Action<PowerSettings> tune = null, string storage = null)
        {
            _started.ForEach(started => started.Stop());
            if (storage != null)
            {
                Thread.Sleep(100);
                File.WriteAllText(StoragePath, storage);
            }
            WriteDevice();
            Platform platform = GetPlatformHelper.SsidToPlatform(GetDeviceFeatureHelper.Ssid);
            PowerControlBase powerControl = PowerControlFactory.Get(platform);
            powerControl.IsNvidiaGraphic = HomeInfoHelper.ChechIfnVidiaAsync().Result;
            powerControl.InitSettings(platform, PerformanceControlStorageDataHelper.StorageInfo.Mode);
            PowerContext.Settings.IntervalAlgoShort = 10;
            tune?.Invoke(PowerContext.Settings);
            powerControl.Start();
            _started.Add(powerControl);
            return powerControl;
        }

        /// <summary>
        /// Runs Program.Main with standard input fed line by line through Send.
        /// </summary>
        protected void RunProgram()
        {
            WriteDevice();
            Console.SetIn(_input);
            _program = new Thread(() => Program.Main()) { IsBackground = true };
            _program.Start();
        }

        protected void Send(string line) => _input.Send(line);

        protected void StopProgram()
        {
            Send("stop");
            Assert.True(_program.Join(10000), "the program did not end");
        }

        public void Dispose()
        {
            if (_program != null && _program.IsAlive)
            {
                StopProgram();
            }
            _started.ForEach(powerControl => powerControl.Stop());
            Console.SetOut(_stdout);
            File.Delete(_devicePath);
            File.Delete(StoragePath);
        }

        private sealed class CommandInput : TextReader
        {
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public void Send(string line) => _lines.Add(line);

            public override string ReadLine() => _lines.Take();
        }
    }
}
