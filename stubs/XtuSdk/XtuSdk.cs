// Stand-in for the Intel XTU SDK assemblies (IntelOverclockingSDK and its IronCity/XtuCoreClient parts), which can't be had here.
// Only the types and members src/XtuBridge.cs calls. It keeps one small set of CPU controls and monitors in memory:
// proposed values become active on ApplyChanges, and the monitors follow the active power limit.
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.Tuning;

namespace IronCity.Common
{
    public static class IoC
    {
        static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
        static readonly Dictionary<Type, Type> Singletons = new Dictionary<Type, Type>();

        public static T Resolve<T>()
        {
            lock (Instances)
            {
                object o;
                if (Instances.TryGetValue(typeof(T), out o)) return (T)o;
                Type impl;
                if (!Singletons.TryGetValue(typeof(T), out impl)) throw new InvalidOperationException(typeof(T).Name + " is not registered");
                o = Activator.CreateInstance(impl);
                Instances[typeof(T)] = o;
                return (T)o;
            }
        }

        public static void RegisterInstance(Type t, object instance) { lock (Instances) Instances[t] = instance; }

        public static void RegisterSingleton(Type t, Type impl) { lock (Instances) { if (!Instances.ContainsKey(t)) Singletons[t] = impl; } }
    }

    public interface IRegistryAbstraction { }

    public class RegistryAbstraction : IRegistryAbstraction { }
}

namespace XtuCoreClient
{
    public interface IUiPlatformDetect { }

    public class UiPlatformDetect : IUiPlatformDetect { }
}

namespace IronCity.Core.Client
{
    public interface IClientLibrary
    {
        ITuning Tuning { get; }
        IMonitoring Monitoring { get; }
    }

    public class ClientLibrary : IClientLibrary
    {
        public ITuning Tuning { get; private set; }
        public IMonitoring Monitoring { get; private set; }

        /// <summary>
        /// Both arguments are ignored and the services are built in memory; the XTU SDK's client
        /// library connects to the XTU service instead, locally or on the named host.
        /// </summary>
        public void Initialize(bool remote, string host)
        {
            var t = new TuningService();
            Tuning = t;
            Monitoring = new MonitoringService(t);
        }
    }
}

namespace Intel.Overclocking.SDK.Tuning
{
    public enum TuningCode { Success, DidNotAttempt, InvalidValue, UnknownControl }

    public class ControlInfo
    {
        public uint Id;
        public string Name, Category, Units, ControlType;
        public decimal DefaultValue, ActiveValue;
        public bool ReadOnly, Enabled = true, RequiresReboot;
        public List<decimal> SupportedValues = new List<decimal>();
    }

    public class ClientTuningProposal
    {
        public uint Id { get; set; }
        public decimal Value { get; set; }
    }

    // XtuBridge reads the general and per-control codes from TuningResult, not these.
    public class ClientTuningProposalResult { }

    public class TuningResult
    {
        public TuningCode GeneralCode;
        public Dictionary<uint, TuningCode> AllCodes = new Dictionary<uint, TuningCode>();
    }

    public interface ITuning
    {
        bool DoRestoreUserValuesAtBoot { get; set; }
        List<ControlInfo> GetAvailableControls();
        bool IsControlTunableRealTime(uint id);
        TuningResult ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> results, out bool needsReboot, bool persist, bool force);
        void DiscardChanges();
        TuningResult ApplyChanges(bool persist);
    }

    public class TuningService : ITuning
    {
        readonly List<ControlInfo> _controls = new List<ControlInfo>();
        readonly Dictionary<uint, decimal> _pending = new Dictionary<uint, decimal>();

        public bool DoRestoreUserValuesAtBoot { get; set; }

        public TuningService()
        {
            DoRestoreUserValuesAtBoot = true;
            Add(1, "Core Voltage Offset", "Voltage", "mV", 0, Range(-250, 250, 5));
            Add(2, "Turbo Boost Power Max", "Power", "W", 125, Range(35, 4095, 1));
            Add(3, "Turbo Boost Short Power Max", "Power", "W", 253, Range(35, 4095, 1));
            Add(4, "Processor Core IccMax", "Current", "A", 307, Range(1, 511, 1));
            for (uint n = 3; n <= 8; n++) Add(10 + n, n + " Active Cores", "Ratio", "x", 47, Range(8, 60, 1));
        }

        static List<decimal> Range(int from, int to, int step)
        {
            var l = new List<decimal>();
            for (int v = from; v <= to; v += step) l.Add(v);
            return l;
        }

        void Add(uint id, string name, string category, string units, decimal def, List<decimal> values)
        {
            _controls.Add(new ControlInfo { Id = id, Name = name, Category = category, Units = units, ControlType = "Slider",
                DefaultValue = def, ActiveValue = def, SupportedValues = values });
        }

        internal decimal Active(uint id) { var c = _controls.FirstOrDefault(x => x.Id == id); return c == null ? 0 : c.ActiveValue; }

        public List<ControlInfo> GetAvailableControls()
        {
            lock (_controls) return _controls.ToList();
        }

        public bool IsControlTunableRealTime(uint id) { return _controls.Any(c => c.Id == id && !c.RequiresReboot); }

        public TuningResult ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> results, out bool needsReboot, bool persist, bool force)
        {
            var r = new TuningResult();
            results = new List<ClientTuningProposalResult>();
            needsReboot = false;
            lock (_controls)
                foreach (var p in proposals)
                {
                    var c = _controls.FirstOrDefault(x => x.Id == p.Id);
                    var code = c == null ? TuningCode.UnknownControl : !c.SupportedValues.Contains(p.Value) ? TuningCode.InvalidValue : TuningCode.Success;
                    if (code == TuningCode.Success) { _pending[p.Id] = p.Value; needsReboot |= c.RequiresReboot; }
                    r.AllCodes[p.Id] = code;
                }
            r.GeneralCode = r.AllCodes.Values.All(c => c == TuningCode.Success) ? TuningCode.Success : TuningCode.InvalidValue;
            return r;
        }

        public void DiscardChanges() { lock (_controls) _pending.Clear(); }

        public TuningResult ApplyChanges(bool persist)
        {
            var r = new TuningResult { GeneralCode = TuningCode.DidNotAttempt };
            lock (_controls)
            {
                foreach (var kv in _pending)
                {
                    _controls.First(c => c.Id == kv.Key).ActiveValue = kv.Value;
                    r.AllCodes[kv.Key] = TuningCode.Success;
                    r.GeneralCode = TuningCode.Success;
                }
                _pending.Clear();
            }
            return r;
        }
    }
}

namespace Intel.Overclocking.SDK.Monitoring
{
    public class MonitorInfo
    {
        public uint Id;
        public string Name, Units;
    }

    public interface IMonitoring
    {
        List<MonitorInfo> GetAvailableMonitors();
        bool IsRunning();
        void Start();
        Dictionary<uint, decimal> GetValues();
    }

    public class MonitoringService : IMonitoring
    {
        readonly TuningService _tuning;
        bool _running;

        public MonitoringService(TuningService tuning) { _tuning = tuning; }

        public List<MonitorInfo> GetAvailableMonitors()
        {
            return new List<MonitorInfo> { new MonitorInfo { Id = 100, Name = "Package Temperature", Units = "C" }, new MonitorInfo { Id = 101, Name = "Package TDP", Units = "W" } };
        }

        public bool IsRunning() { return _running; }

        public void Start() { _running = true; }

        // Load sits at the long power limit; temperature rises with it and falls with a voltage undervolt.
        public Dictionary<uint, decimal> GetValues()
        {
            var d = new Dictionary<uint, decimal>();
            if (!_running) return d;
            decimal watts = _tuning.Active(2);
            d[101] = watts;
            d[100] = Math.Min(100m, 35m + watts * 0.35m + _tuning.Active(1) * 0.1m);
            return d;
        }
    }
}
