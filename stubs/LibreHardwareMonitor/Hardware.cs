// Stand-in for LibreHardwareMonitorLib, which no registry here serves; reading real sensors
// needs a kernel driver. It holds only the members that wellerel calls and describes a PC from
// hardware.json, shipped beside it and copied to the program's output folder: edit that file
// to describe another PC. A sensor without a Value gives null.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuIntel, GpuNvidia, GpuAmd, Motherboard, SuperIO, Storage, Network }

    public enum SensorType { Temperature, Fan, Throughput }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IParameter { }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public class Computer : IComputer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        // The file describes no memory items, so this group adds nothing.
        public bool IsMemoryEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }

        public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

        /// <summary>
        /// Builds the file's top-level items of the enabled groups.
        /// </summary>
        public void Open()
        {
            Hardware = FileHardware.Open().Where(h => IsEnabled(h.HardwareType)).ToList<IHardware>();
        }

        bool IsEnabled(HardwareType type)
        {
            switch (type)
            {
                case HardwareType.Cpu:
                    return IsCpuEnabled;
                case HardwareType.GpuIntel:
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                    return IsGpuEnabled;
                case HardwareType.Motherboard:
                    return IsMotherboardEnabled;
                case HardwareType.Storage:
                    return IsStorageEnabled;
                case HardwareType.Network:
                    return IsNetworkEnabled;
                default:
                    return false;
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hardware in Hardware) hardware.Accept(visitor);
        }
    }

    class FileSensor : ISensor
    {
        [JsonProperty] public SensorType SensorType { get; private set; }
        [JsonProperty] public string Name { get; private set; }
        [JsonProperty] public float? Value { get; private set; }
    }

    class FileHardware : IHardware
    {
        static readonly string FilePath = Path.Combine(Path.GetDirectoryName(typeof(FileHardware).Assembly.Location), "hardware.json");

        [JsonProperty] public HardwareType HardwareType { get; private set; }
        [JsonProperty] public string Name { get; private set; }
        [JsonProperty("Sensors")] FileSensor[] sensors = new FileSensor[0];
        [JsonProperty("SubHardware")] FileHardware[] subHardware = new FileHardware[0];

        // The indexes that lead from the file's top list down to this item.
        int[] path;

        [JsonIgnore] public ISensor[] Sensors => sensors;
        [JsonIgnore] public IHardware[] SubHardware => subHardware;

        static FileHardware[] Read()
        {
            return JsonConvert.DeserializeObject<FileHardware[]>(File.ReadAllText(FilePath));
        }

        internal static FileHardware[] Open()
        {
            return SetPaths(Read(), new int[0]);
        }

        static FileHardware[] SetPaths(FileHardware[] items, int[] parent)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].path = parent.Concat(new[] { i }).ToArray();
                SetPaths(items[i].subHardware, items[i].path);
            }
            return items;
        }

        /// <summary>
        /// Reads the file again and takes this item's sensors from it.
        /// </summary>
        public void Update()
        {
            FileHardware[] items = Read();
            FileHardware current = null;
            foreach (int i in path)
            {
                current = items[i];
                items = current.subHardware;
            }
            sensors = current.sensors;
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }
}
