/*
 * Runs a tray-resident WPF window that feeds USB HID devices with the clock, local weather and
 * live hardware readings. The constructor opens a LibreHardwareMonitor Computer, wires a location
 * watcher and starts two endless threads, then hides the window so the notify icon is the way in.
 * hidDeviceFinder polls every 3 seconds, keeps two static device lists guarded by cacheLock, and
 * pushes time and weather to each device it adds; HandleHardware rereads CPU, GPU, fan, network
 * and storage values and sends them to the listed devices. Every message is a 32-byte report with
 * the same layout: a payload from index 8, a checksum byte right after it, fixed header bytes, and
 * a CRC-16 over the whole buffer stored at indexes 6 and 7.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HidLibrary;
using System.Threading;
using System.ComponentModel;
using System.Device.Location;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using LibreHardwareMonitor.Hardware;
using System.Windows;
using System.Windows.Controls;

namespace wellerel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Vendor ID shared by both device groups; HidDevices.Enumerate matches it together with
        /// one of the two product-ID arrays below.
        /// </summary>
        static int VendorId = 0x1EA7;
        /// <summary>
        /// Product IDs of the main group, tracked in hidDevices. These devices get time, weather,
        /// CPU and GPU temperature, fan speed and network speed messages.
        /// </summary>
        static int[] ProductId = new int[] { 0xCED3, 0xCD68, 0xCE81 };
        /// <summary>
        /// Product IDs of the second group, tracked in hidFreyaDevices. These devices get time and
        /// CPU, GPU and storage temperatures, but no weather, fan or network messages.
        /// </summary>
        static int[] Freya = new int[] { 0xD084 };

        /// <summary>
        /// Connected devices of the main group. Only hidDeviceFinder adds or removes entries, and
        /// it does so under the write lock; the senders walk the list under the read lock, so the
        /// list cannot change in the middle of a send.
        /// </summary>
        static List<HidDevice> hidDevices = new List<HidDevice>();
        static List<HidDevice> hidFreyaDevices = new List<HidDevice>();
        /// <summary>
        /// One lock guards both lists. HandleHardware keeps its read lock for a whole pass, 500 ms
        /// pauses included, so an add or remove in hidDeviceFinder waits until that pass ends.
        /// </summary>
        static ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Tray icon that stays visible while the window is hidden; its context menu holds the only
        /// Exit path, because closing the window is cancelled.
        /// </summary>
        readonly System.Windows.Forms.NotifyIcon nIcon = new System.Windows.Forms.NotifyIcon();
        /// <summary>
        /// Static because the static weather methods and the position handler read it;
        /// update_weather may replace it with a new instance that has the same handler.
        /// </summary>
        static GeoCoordinateWatcher watcher;
        /// <summary>
        /// Used once in the constructor to walk and update every hardware node right after Open.
        /// </summary>
        static UpdateVisitor visitor = new UpdateVisitor();

        /// <summary>
        /// Shared by InitSystemInfo and every Get* reading method, which each call Update on the
        /// nodes they read before taking values.
        /// </summary>
        static Computer computer;

        public MainWindow()
        {
            InitializeComponent();

            this.Title = "EvviRo";

            // Each enabled group appears in computer.Hardware: CPU, GPU, storage and network feed
            // the reports, and the motherboard supplies the fan readings of GetFanSpeed.
            computer = new Computer()
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsNetworkEnabled = true,
                IsMemoryEnabled = true,
                IsStorageEnabled = true,
                IsMotherboardEnabled = true,
            };
            // Open and the first update run before the threads start, because HandleHardware calls
            // GetCpuData and the other readers on computer.Hardware as soon as a device is listed.
            computer.Open();
            computer.Accept(visitor);

            // The watcher is created and wired before the listener thread starts, since the first
            // device found leads to update_weather, which reads watcher.Permission.
            watcher = new GeoCoordinateWatcher();
            watcher.PositionChanged += watcher_PositionChanged;

            // Both threads loop forever and are not set as background threads, so the process ends
            // only through exit_Click's Environment.Exit.
            Thread listener = new Thread(hidDeviceFinder);
            Thread updater = new Thread(HandleHardware);
            listener.Start();
            updater.Start();

            // The tray icon is set up before the window hides, and the hardware summary is filled
            // once from the names found at startup.
            initNotifyIcon();
            InitSystemInfo();

            Hide();
        }

        /// <summary>
        /// Builds a newline-separated hardware summary for the systemInfo text block: one line per
        /// CPU, at most one line per GPU vendor in the order Intel, AMD, Nvidia, one motherboard
        /// line, and one line per storage device. A machine with one CPU, an Nvidia card, a
        /// motherboard entry and two drives gets five lines.
        /// </summary>
        void InitSystemInfo()
        {
            string info = "";
            var cpus = computer.Hardware.Where(h => h.HardwareType == HardwareType.Cpu);
            if (cpus != null)
            {
                foreach (var cpu in cpus)
                {
                    info += $"Cpu: {cpu.Name}\n";
                }
            }

            // Only the first adapter of each vendor type is looked up, so two cards from the same
            // vendor still give a single Gpu line.
            var intelGpu = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel);
            var nvidiaGpu = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuNvidia);
            var amdGpu = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuAmd);
            if (intelGpu != null)
            {
                info += $"Gpu: {computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel).Name}\n";
            }
            if (amdGpu != null)
            {
                info += $"Gpu: {computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuAmd).Name}\n";
            }
            if (nvidiaGpu != null)
            {
                info += $"Gpu: {computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuNvidia).Name}\n";
            }

            var mainboard = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Motherboard);
            if (mainboard != null)
            {
                info += $"Motherboard: {mainboard.Name}\n";
            }

            var storages = computer.Hardware.Where(h => h.HardwareType == HardwareType.Storage);
            if (storages != null)
            {
                foreach (var storage in storages)
                {
                    info += $"Storage: {storage.Name}\n";
                }
            }

            // Set once at startup; later hardware changes do not refresh this text.
            systemInfo.Text = info;
        }

        /// <summary>
        /// Sets up the tray icon with the executable's own icon, a left-click toggle and a
        /// four-item context menu in this order: Open, Update Time, Update Weather, Exit.
        /// </summary>
        void initNotifyIcon()
        {
            nIcon.Visible = true;
            nIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            nIcon.Text = "EvviRo";

            // bind mouse event
            nIcon.MouseClick += notifyIcon_MouseClick;
            nIcon.ContextMenu = new System.Windows.Forms.ContextMenu();

            System.Windows.Forms.MenuItem menuItem_Show = new System.Windows.Forms.MenuItem("Open");
            menuItem_Show.Click += show_Click;
            nIcon.ContextMenu.MenuItems.Add(menuItem_Show);

            // The two update items let the user push the clock or refresh the weather by hand; the
            // same methods also run whenever a new device is added.
            System.Windows.Forms.MenuItem menuItem_UpdateTime = new System.Windows.Forms.MenuItem("Update Time");
            menuItem_UpdateTime.Click += update_time_event;
            nIcon.ContextMenu.MenuItems.Add(menuItem_UpdateTime);

            System.Windows.Forms.MenuItem menuItem_UpdateWeather = new System.Windows.Forms.MenuItem("Update Weather");
            menuItem_UpdateWeather.Click += update_weather_event;
            nIcon.ContextMenu.MenuItems.Add(menuItem_UpdateWeather);

            System.Windows.Forms.MenuItem menuItem_Exit = new System.Windows.Forms.MenuItem("Exit");
            menuItem_Exit.Click += exit_Click;
            nIcon.ContextMenu.MenuItems.Add(menuItem_Exit);
        }

        /// <summary>
        /// Environment.Exit ends the process with code 0 at once, including the two worker threads,
        /// whose loops never return.
        /// </summary>
        void exit_Click(Object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// A minimized window is restored to Normal first, so Show does not bring back a window
        /// that is still minimized; Activate then brings it to the front.
        /// </summary>
        void show_Click(Object Sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }
            //激活窗口并显示
            this.Show();
            this.Activate();
        }

        /// <summary>
        /// A left click toggles between hidden and visible, and other buttons do nothing here.
        /// ShowInTaskbar is false in both branches, so a window shown from the tray never gets a
        /// taskbar button.
        /// </summary>
        void notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (this.Visibility == Visibility.Visible)
                {
                    this.Visibility = Visibility.Hidden;
                    this.ShowInTaskbar = false;
                }
                else
                {
                    this.Visibility = Visibility.Visible;
                    this.ShowInTaskbar = false;
                    this.Activate();
                }
            }
        }

        /// <summary>
        /// Minimizing becomes hiding: the state is reset to Normal before Hide, so the next show
        /// from the tray brings back a normal window.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
                this.Hide();
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Cancelling the close keeps the process and its device threads running; the window only
        /// hides, and the tray Exit item is what ends the program.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
            base.OnClosing(e);
        }

        /// <summary>
        /// Thin adapters that let the static update methods serve as menu click handlers.
        /// </summary>
        void update_time_event(object sender, EventArgs e)
        {
            update_time();
        }

        void update_weather_event(object sender, EventArgs e)
        {
            update_weather();
        }

        /// <summary>
        /// Starts a location fix that ends in a weather message; the result does not come back from
        /// this call but arrives through watcher_PositionChanged.
        /// </summary>
        static void update_weather()
        {
            // When permission is denied, a notice is shown and a fresh watcher with the same
            // handler replaces the old one, so the next call starts from a new instance.
            if (watcher.Permission == GeoPositionPermission.Denied)
            {
                MessageBox.Show("You don't have location permission to get weather information!", "Notice");
                watcher = new GeoCoordinateWatcher();
                watcher.PositionChanged += watcher_PositionChanged;
            }
            else
            {
                // Waits up to 2 seconds for the watcher to start, and passes false so the
                // permission prompt is not suppressed.
                watcher.TryStart(false, TimeSpan.FromMilliseconds(2000));
            }
        }

        /// <summary>
        /// Runs on each position change: it builds the weather query from the WeatherUrl app
        /// setting, fetches the weather and sends it. Latitude and longitude are appended with no
        /// separator, so the setting must already end where a query parameter can start.
        /// </summary>
        static async void watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // The latitude and longitude are formatted with the invariant culture, so the decimal
            // mark is always a dot.
            string query = System.Configuration.ConfigurationManager.AppSettings["WeatherUrl"];
            // Coordinates are read from the static watcher's current Position, not from the event
            // arguments.
            string lat = watcher.Position.Location.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string lon = watcher.Position.Location.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
            query += $"lat={lat}&lon={lon}";
            // A new HttpClient for each event that asks for JSON; it is disposed only after the
            // awaited fetch and send finish, and their errors are written to the console.
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("User-Agent", ".NET Foundation Repository Reporter");

            try
            {
                // Only the main group is checked, so when only second-group devices are connected
                // no request is made.
                if (hidDevices.Count() > 0)
                {
                    await update_weatherAsync(client, query);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            client.Dispose();
        }

        /// <summary>
        /// Fetches the weather JSON, turns it into a device condition code and an encoded
        /// temperature, and hands both to do_update_weather. The response must hold current.temp_c
        /// and current.condition.code; a failed request, bad JSON or a missing field lands in the
        /// catch, and then no device message is sent.
        /// </summary>
        static async Task update_weatherAsync(HttpClient client, string link)
        {
            string responseStr = null;
            UInt32 weather_value = 0;
            UInt16 code = 1;

            try
            {
                responseStr = await client.GetStringAsync(link);

                if (responseStr != null)
                {
                    JObject resJson = JObject.Parse(responseStr);
                    Int32 temp_c = (Int32)resJson["current"]["temp_c"];
                    // The temperature is packed as sign and magnitude in 16 bits, with bit 15 set
                    // for values at or below zero: 25 gives 0x0019, -5 gives 5 | 32768 = 0x8005,
                    // and 0 takes the else branch and gives 0x8000.
                    if (temp_c > 0)
                    {
                        weather_value = (UInt32)(temp_c | 0);
                    }
                    else
                    {
                        weather_value = (UInt32)((-temp_c) | 32768);
                    }
                    UInt32 weather_code = (UInt32)resJson["current"]["condition"]["code"];
                    // Maps the service's condition code onto device codes 0 to 7; all codes listed
                    // under one case share a device code, and any code not listed becomes 0.
                    switch (weather_code)
                    {
                        case 1000:
                            code = 1;
                            break;
                        case 1003:
                            code = 2;
                            break;
                        // This condition depends on the local hour: from 19:00 on (Hour greater
                        // than 18) it is sent as 2, and earlier as 3.
                        case 1006:
                            DateTime nowTime = DateTime.Now;
                            if (nowTime.Hour > 18)
                            {
                                code = 2;
                            }
                            else
                            {
                                code = 3;
                            }

                            break;
                        case 1009:
                            code = 3;
                            break;
                        case 1030:
                        case 1135:
                        case 1147:
                            code = 7;
                            break;
                        case 1063:
                        case 1072:
                        case 1150:
                        case 1153:
                        case 1168:
                        case 1171:
                        case 1180:
                        case 1183:
                        case 1186:
                        case 1189:
                        case 1192:
                        case 1195:
                        case 1198:
                        case 1201:
                        case 1237:
                        case 1240:
                        case 1243:
                        case 1246:
                        case 1261:
                        case 1264:
                            code = 4;
                            break;
                        case 1066:
                        case 1069:
                        case 1114:
                        case 1117:
                        case 1204:
                        case 1207:
                        case 1210:
                        case 1213:
                        case 1216:
                        case 1219:
                        case 1222:
                        case 1225:
                        case 1249:
                        case 1252:
                        case 1255:
                        case 1258:
                            code = 5;
                            break;
                        case 1087:
                        case 1273:
                        case 1276:
                        case 1279:
                        case 1282:
                            code = 6;
                            break;
                        default:
                            code = 0;
                            break;
                    }
                }

                // The 16-bit value is split into high and low byte: -5 gives 0x80 and 0x05, 25
                // gives 0x00 and 0x19.
                do_update_weather(code, (UInt16)(weather_value >> 8), (UInt16)weather_value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Sends the current local date and time to every device of both groups, each from its own
        /// task. The read lock is held only while the tasks are started, not while they run.
        /// </summary>
        static void update_time()
        {
            cacheLock.EnterReadLock();

            try
            {
                if (hidDevices != null && hidDevices.Count() > 0)
                {
                    foreach (var device in hidDevices)
                    {
                        // Read once for each device before its task starts, so the report carries
                        // the time of this call rather than the time the task happens to run.
                        DateTime now = DateTime.Now;
                        Task.Run(() =>
                        {
                            HidReport report = new HidReport(32);
                            byte[] data = new byte[32];
                            // Payload from index 8: 0xA5 and the byte at index 9, then at index 11
                            // the count of bytes from index 12 up to the checksum (10 here:
                            // indexes 12 to 21), then the year as two bytes, high first, followed
                            // by month, day, hour, minute, second and day of week with Sunday as
                            // 0.
                            data[8] = 0xA5;
                            data[9] = 0x3F;
                            data[10] = 0;
                            data[11] = 0xA;
                            data[12] = 0;
                            data[13] = 1;
                            data[14] = (byte)(now.Year >> 8);
                            data[15] = (byte)now.Year;
                            data[16] = (byte)now.Month;
                            data[17] = (byte)now.Day;
                            data[18] = (byte)now.Hour;
                            data[19] = (byte)now.Minute;
                            data[20] = (byte)now.Second;
                            data[21] = (byte)now.DayOfWeek;
                            // The sum is taken while indexes 0 to 7 are still zero, so the
                            // checksum covers indexes 8 to 21 only. Its low byte is inverted and
                            // taken modulo 0xFF: a low byte of 0x12 gives 0xED (237), and 0x00
                            // gives 0xFF, which becomes 0.
                            data[22] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                            // Header bytes are set only after the checksum, so they stay out of
                            // it; index 5 holds the count of bytes from index 8 through the
                            // checksum (15 here: indexes 8 to 22).
                            data[0] = 28;
                            data[5] = 15;
                            // The CRC runs over all 32 bytes while indexes 6 and 7 are still zero,
                            // and is then stored low byte at 6 and high byte at 7.
                            UInt16 crc = CalcCRC16(data);
                            data[7] = (byte)(crc >> 8);
                            data[6] = (byte)crc;
                            report.Data = data;
                            // The write and read are started with 1000 ms timeouts and are not
                            // awaited, so the task does not wait for the device to answer.
                            device.WriteReportAsync(report, 1000);
                            device.ReadReportAsync(1000);
                        });
                    }
                }

                // Same layout for the second group, except that index 9 is 0x38 and index 1 is
                // also set.
                foreach (var device in hidFreyaDevices)
                {
                    DateTime now = DateTime.Now;
                    Task.Run(() =>
                    {
                        HidReport report = new HidReport(32);
                        byte[] data = new byte[32];
                        data[8] = 0xA5;
                        data[9] = 0x38;
                        data[10] = 0;
                        data[11] = 0xA;
                        data[12] = 0;
                        data[13] = 1;
                        data[14] = (byte)(now.Year >> 8);
                        data[15] = (byte)now.Year;
                        data[16] = (byte)now.Month;
                        data[17] = (byte)now.Day;
                        data[18] = (byte)now.Hour;
                        data[19] = (byte)now.Minute;
                        data[20] = (byte)now.Second;
                        data[21] = (byte)now.DayOfWeek;
                        data[22] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                        data[0] = 28;
                        // Index 1 is set after the checksum, so it changes the CRC but not the
                        // checksum byte.
                        data[1] = 3;
                        data[5] = 15;
                        UInt16 crc = CalcCRC16(data);
                        data[7] = (byte)(crc >> 8);
                        data[6] = (byte)crc;
                        report.Data = data;
                        device.WriteReportAsync(report, 1000);
                        device.ReadReportAsync(1000);
                    });
                }
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Sends one weather message to each device of the main group: index 13 holds the device
        /// condition code, and 14 and 15 the high and low temperature bytes. The length bytes
        /// follow the same rule as the other messages: index 11 is 4 (indexes 12 to 15) and index 5
        /// is 9 (indexes 8 to 16).
        /// </summary>
        static void do_update_weather(UInt16 code, UInt16 weather1, UInt16 weather2)
        {
            cacheLock.EnterReadLock();
            if (hidDevices != null && hidDevices.Count() > 0)
            {
                foreach (var device in hidDevices)
                {
                    Task.Run(() =>
                    {
                        HidReport report = new HidReport(32);
                        byte[] data = new byte[32];
                        data[8] = 0xA5;
                        data[9] = 0x3B;
                        data[10] = 0;
                        data[11] = 0x4;
                        data[12] = 0;
                        data[13] = (byte)code;
                        data[14] = (byte)weather1;
                        data[15] = (byte)weather2;
                        data[16] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                        data[0] = 28;
                        data[5] = 9;
                        UInt16 crc = CalcCRC16(data);
                        data[7] = (byte)(crc >> 8);
                        data[6] = (byte)crc;
                        report.Data = data;
                        device.WriteReportAsync(report, 1000);
                        device.ReadReportAsync(1000);
                    });
                };
            }
            cacheLock.ExitReadLock();
        }

        /// <summary>
        /// Endless device poll on the listener thread, once every 3 seconds. Each of the two blocks
        /// handles one group: enumerate matching devices with a 33-byte input report, drop listed
        /// devices that report as disconnected, add new ones, and push time and weather after each
        /// addition.
        /// </summary>
        static void hidDeviceFinder()
        {
            while (true)
            {
                {
                    IEnumerable<HidDevice> enumeratedDevices = HidDevices.Enumerate(VendorId, ProductId).Where(h => h.Capabilities.InputReportByteLength == 33);
                    cacheLock.EnterReadLock();
                    // The count is read under the read lock and the list is walked from the end,
                    // so RemoveAt never shifts an index that is still to be checked. Only this
                    // thread adds or removes entries, so the count stays valid during the walk.
                    Int32 i = hidDevices.Count - 1;
                    cacheLock.ExitReadLock();

                    for (; i >= 0; i--)
                    {
                        if (hidDevices[i].IsConnected == false)
                        {
                            cacheLock.EnterWriteLock();
                            hidDevices.RemoveAt(i);
                            cacheLock.ExitWriteLock();
                        }
                    }

                    foreach (var device in enumeratedDevices)
                    {
                        // Devices are matched by the hash code of their device path; a path that
                        // is already listed is not added again, so each device gets one time and
                        // weather push when it appears.
                        if (hidDevices.Exists(t => t.DevicePath.GetHashCode() == device.DevicePath.GetHashCode()) == false)
                        {
                            cacheLock.EnterWriteLock();
                            hidDevices.Add(device);
                            cacheLock.ExitWriteLock();

                            // The write lock is released before these calls, because update_time
                            // takes the read lock itself, and the weather chain ends in
                            // do_update_weather, which also takes it.
                            update_time();
                            update_weather();
                        }
                    }
                }

                {
                    // Same steps for the second product-ID list. Devices found here get the time,
                    // and update_weather runs, but the weather message itself goes only to the
                    // main group.
                    IEnumerable<HidDevice> enumeratedDevices = HidDevices.Enumerate(VendorId, Freya).Where(h => h.Capabilities.InputReportByteLength == 33);
                    cacheLock.EnterReadLock();
                    Int32 i = hidFreyaDevices.Count - 1;
                    cacheLock.ExitReadLock();

                    for (; i >= 0; i--)
                    {
                        if (hidFreyaDevices[i].IsConnected == false)
                        {
                            cacheLock.EnterWriteLock();
                            hidFreyaDevices.RemoveAt(i);
                            cacheLock.ExitWriteLock();
                        }
                    }

                    foreach (var device in enumeratedDevices)
                    {
                        if (hidFreyaDevices.Exists(t => t.DevicePath.GetHashCode() == device.DevicePath.GetHashCode()) == false)
                        {
                            cacheLock.EnterWriteLock();
                            hidFreyaDevices.Add(device);
                            cacheLock.ExitWriteLock();

                            update_time();
                            update_weather();
                        }
                    }
                }
                // Pause between enumeration rounds.
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Endless reporting loop on the updater thread. Each pass holds the read lock throughout
        /// and sends the main group CPU temperature, GPU temperature, fan speed and network speed,
        /// then sends the second group CPU, GPU and storage temperatures, pausing 500 ms after each
        /// reading. A reading of 0 is not sent, and each device gets its message from its own task.
        /// </summary>
        public static void HandleHardware()
        {
            while (true)
            {
                cacheLock.EnterReadLock();

                try
                {
                    if (hidDevices != null && hidDevices.Count() > 0)
                    {
                        // Whole degrees from GetCpuData. Index 9 is 0x37 and index 11 is 3
                        // (indexes 12 to 14), and index 14 holds only the low 8 bits of the
                        // temperature.
                        UInt16 temperature = GetCpuData();
                        if (temperature > 0)
                        {
                            foreach (var device in hidDevices)
                            {
                                Task.Run(() =>
                                {
                                    HidReport report = new HidReport(32);
                                    byte[] data = new byte[32];
                                    data[8] = 0xA5;
                                    data[9] = 0x37;
                                    data[10] = 0;
                                    data[11] = 0x03;
                                    data[12] = 0;
                                    data[13] = 0x00;
                                    data[14] = (byte)temperature;
                                    // The checksum covers indexes 8 to 14, and index 5 is then set
                                    // to 8 for indexes 8 to 15, as in the other messages.
                                    data[15] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                                    data[0] = 28;
                                    data[5] = 8;
                                    UInt16 crc = CalcCRC16(data);
                                    data[7] = (byte)(crc >> 8);
                                    data[6] = (byte)crc;
                                    report.Data = data;
                                    device.WriteReportAsync(report, 1000);
                                    device.ReadReportAsync(1000);
                                });
                            }
                        }

                        Thread.Sleep(500);

                        // The same variable is reused for the GPU reading; this message differs
                        // from the CPU one only in index 9 (0x38).
                        temperature = GetGpuData();
                        if (temperature != 0)
                        {
                            foreach (var device in hidDevices)
                            {
                                Task.Run(() =>
                                {
                                    HidReport report = new HidReport(32);
                                    byte[] data = new byte[32];
                                    data[8] = 0xA5;
                                    data[9] = 0x38;
                                    data[10] = 0;
                                    data[11] = 0x03;
                                    data[12] = 0;
                                    data[13] = 0x00;
                                    data[14] = (byte)temperature;
                                    data[15] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                                    data[0] = 28;
                                    data[5] = 8;
                                    UInt16 crc = CalcCRC16(data);
                                    data[7] = (byte)(crc >> 8);
                                    data[6] = (byte)crc;
                                    report.Data = data;
                                    device.WriteReportAsync(report, 1000);
                                    device.ReadAsync(1000);
                                });
                            }
                        }

                        Thread.Sleep(500);

                        // Fan speed is sent as two bytes, high first: 1500 rpm is 0x05DC, sent as
                        // 5 and 220. Values above 65535 keep only their low 16 bits.
                        UInt32 speed = GetFanSpeed();
                        if (speed > 0)
                        {
                            foreach (var device in hidDevices)
                            {
                                Task.Run(() =>
                                {
                                    HidReport report = new HidReport(32);
                                    byte[] data = new byte[32];
                                    data[8] = 0xA5;
                                    data[9] = 0x39;
                                    data[10] = 0;
                                    data[11] = 0x03;
                                    data[12] = 0;
                                    data[13] = (byte)(speed >> 8);
                                    data[14] = (byte)speed;
                                    data[15] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                                    data[0] = 28;
                                    data[5] = 8;
                                    UInt16 crc = CalcCRC16(data);
                                    data[7] = (byte)(crc >> 8);
                                    data[6] = (byte)crc;
                                    report.Data = data;
                                    device.WriteReportAsync(report, 1000);
                                    device.ReadAsync(1000);
                                });
                            }
                        }

                        Thread.Sleep(500);

                        // Network speed fills four bytes, high first, so index 11 is 5 and index 5
                        // is 10; a value of 1000 is sent as 0x00 0x00 0x03 0xE8.
                        Int64 netSpeed = GetNetSpeed();
                        if (netSpeed > 0)
                        {
                            foreach (var device in hidDevices)
                            {
                                Task.Run(() =>
                                {
                                    HidReport report = new HidReport(32);
                                    byte[] data = new byte[32];
                                    data[8] = 0xA5;
                                    data[9] = 0x3D;
                                    data[10] = 0;
                                    data[11] = 0x5;
                                    data[12] = 0;
                                    data[13] = (byte)(netSpeed >> 24);
                                    data[14] = (byte)(netSpeed >> 16);
                                    data[15] = (byte)(netSpeed >> 8);
                                    data[16] = (byte)(netSpeed);
                                    data[17] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                                    data[0] = 28;
                                    data[5] = 10;
                                    UInt16 crc = CalcCRC16(data);
                                    data[7] = (byte)(crc >> 8);
                                    data[6] = (byte)crc;
                                    report.Data = data;
                                    device.WriteReportAsync(report, 1000);
                                    device.ReadAsync(1000);
                                });
                            }
                        }

                        Thread.Sleep(500);
                    }

                    // The second group gets CPU and GPU messages with the same bytes as the main
                    // group, but here 0x39 at index 9 carries the storage temperature, where the
                    // main group uses it for fan speed.
                    if (hidFreyaDevices != null && hidFreyaDevices.Count() > 0)
                    {
                        UInt16 temperature = GetCpuData();
                        if (temperature > 0)
                        {
                            foreach (var device in hidFreyaDevices)
                            {
                                Task.Run(() =>
                                {
                                    HidReport report = new HidReport(32);
                                    byte[] data = new byte[32];
                                    data[8] = 0xA5;
                                    data[9] = 0x37;
                                    data[10] = 0;
                                    data[11] = 0x03;
                                    data[12] = 0;
                                    data[13] = 0x00;
                                    data[14] = (byte)temperature;
                                    data[15] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                                    data[0] = 28;
                                    data[5] = 8;
                                    UInt16 crc = CalcCRC16(data);
                                    data[7] = (byte)(crc >> 8);
                                    data[6] = (byte)crc;
                                    report.Data = data;
                                    device.WriteReportAsync(report, 1000);
                                    device.ReadReportAsync(1000);
                                });
                            }
                        }

                        Thread.Sleep(500);

                        temperature = GetGpuData();
                        if (temperature != 0)
                        {
                            foreach (var device in hidFreyaDevices)
                            {
                                Task.Run(() =>
                                {
                                    HidReport report = new HidReport(32);
                                    byte[] data = new byte[32];
                                    data[8] = 0xA5;
                                    data[9] = 0x38;
                                    data[10] = 0;
                                    data[11] = 0x03;
                                    data[12] = 0;
                                    data[13] = 0x00;
                                    data[14] = (byte)temperature;
                                    data[15] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                                    data[0] = 28;
                                    data[5] = 8;
                                    UInt16 crc = CalcCRC16(data);
                                    data[7] = (byte)(crc >> 8);
                                    data[6] = (byte)crc;
                                    report.Data = data;
                                    device.WriteReportAsync(report, 1000);
                                    device.ReadAsync(1000);
                                });
                            }
                        }

                        Thread.Sleep(500);

                        // Storage temperature from the first storage device, sent only when it is
                        // not 0.
                        temperature = GetSSDData();
                        if (temperature != 0)
                        {
                            foreach (var device in hidFreyaDevices)
                            {
                                Task.Run(() =>
                                {
                                    HidReport report = new HidReport(32);
                                    byte[] data = new byte[32];
                                    data[8] = 0xA5;
                                    data[9] = 0x39;
                                    data[10] = 0;
                                    data[11] = 0x03;
                                    data[12] = 0;
                                    data[13] = 0x00;
                                    data[14] = (byte)temperature;
                                    data[15] = (byte)(((byte)data.Sum(b => b) ^ 0xFF) % 0xFF);
                                    data[0] = 28;
                                    data[5] = 8;
                                    UInt16 crc = CalcCRC16(data);
                                    data[7] = (byte)(crc >> 8);
                                    data[6] = (byte)crc;
                                    report.Data = data;
                                    device.WriteReportAsync(report, 1000);
                                    device.ReadAsync(1000);
                                });
                            }
                        }

                        Thread.Sleep(500);
                    }
                }
                finally
                {
                    cacheLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021, start value 0xFFFF, most significant bit first and no
        /// final XOR, over every byte of the buffer. Callers run it on the full 32-byte report
        /// while indexes 6 and 7 are still zero.
        /// </summary>
        static UInt16 CalcCRC16(byte[] data)
        {
            UInt16 wCRC = 0xFFFF;

            for (int i = 0; i < data.Length; i++)
            {
                // Each byte is XORed into the high byte, followed by eight shifts; when the top
                // bit was set before a shift, the polynomial is XORed in.
                wCRC = (UInt16)(wCRC ^ (data[i] << 8));
                for (int j = 0; j < 8; j++)
                {
                    if ((wCRC & 0x8000) > 0)
                        wCRC = (UInt16)(wCRC << 1 ^ 0x1021);
                    else
                        wCRC = (UInt16)(wCRC << 1);
                }
            }

            return wCRC;
        }

        /// <summary>
        /// Collects sensors of one type from a hardware node and, recursively, from all its
        /// sub-hardware, depth first, with the node's own sensors placed before its children's.
        /// </summary>
        private static List<ISensor> GetValues(IHardware hw, SensorType filter)
        {
            var filteredList = hw.Sensors.Where(s => s.SensorType == filter).ToList();

            if (hw.SubHardware.Length != 0)
            {
                foreach (var item in hw.SubHardware)
                {
                    filteredList.AddRange(GetValues(item, filter));
                }
            }

            return filteredList;
        }


        /// <summary>
        /// Temperature of the first CPU: the CPU is updated, then the first temperature sensor
        /// whose name starts with CPU Package or Core (Tctl/Tdie) is taken, in sensor order. A
        /// sensor without a value throws on .Value and is skipped by the empty catch. If none
        /// matches, 0 is returned and HandleHardware sends nothing. The float is truncated, so 54.8
        /// gives 54.
        /// </summary>
        static UInt16 GetCpuData()
        {
            IHardware cpuHardware = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
            cpuHardware.Update();
            float cpuValue = 0;

            foreach (ISensor hardwareSensor in cpuHardware.Sensors.Where(ss => ss.SensorType == SensorType.Temperature))
            {
                try
                {
                    if (hardwareSensor.Name.StartsWith("CPU Package"))
                    {
                        cpuValue = hardwareSensor.Value.Value;
                        break;
                    }

                    if (hardwareSensor.Name.StartsWith("Core (Tctl/Tdie)"))
                    {
                        cpuValue = hardwareSensor.Value.Value;
                        break;
                    }
                }
                catch { }
            }

            return (UInt16)cpuValue;
        }

        /// <summary>
        /// Highest GPU Core temperature across Nvidia and AMD adapters; Intel adapters are not
        /// read. For each adapter only the first sensor named exactly GPU Core counts, and an
        /// adapter whose update or read throws is skipped. Readings of 61.5 and 70.2 give 70.
        /// </summary>
        static UInt16 GetGpuData()
        {
            IEnumerable<IHardware> gpuHardwares = computer.Hardware.Where(h => h.HardwareType == HardwareType.GpuNvidia
            || h.HardwareType == HardwareType.GpuAmd);

            if (gpuHardwares == null)
                return 0;

            float gpuValue = 0;
            foreach (var g in gpuHardwares)
            {
                try
                {
                    g.Update();
                    foreach (var hardwareSensor in g.Sensors.Where(ss => ss.SensorType == SensorType.Temperature))
                    {
                        if (hardwareSensor.Name.Equals("GPU Core"))
                        {
                            if (gpuValue < hardwareSensor.Value.Value)
                            {
                                gpuValue = hardwareSensor.Value.Value;
                            }
                            break;
                        }
                    }
                }
                catch { }
            }

            return (UInt16)gpuValue;
        }

        /// <summary>
        /// Highest fan reading among the sensors of the motherboard's first sub-hardware node,
        /// truncated to a whole number. It is 0 when no fan value can be read, and then
        /// HandleHardware sends nothing.
        /// </summary>
        static UInt32 GetFanSpeed()
        {
            float rpm = 0;
            var mb = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Motherboard);
            if (mb.SubHardware.Count() > 0)
            {
                var superIO = mb.SubHardware.FirstOrDefault();
                superIO.Update();
                if (superIO != null)
                {
                    foreach (var hardwareSensor in superIO.Sensors.Where(ss => ss.SensorType == SensorType.Fan))
                    {
                        try
                        {
                            if (hardwareSensor.Value.Value > rpm)
                            {
                                rpm = hardwareSensor.Value.Value;
                            }
                        }
                        catch { }
                    }
                }
            }

            return (UInt32)rpm;
        }

        /// <summary>
        /// Largest throughput sensor value across all network adapters, multiplied by 8 and by
        /// 0.0001 and truncated, so a reading of 1,250,000 gives 1000. The try wraps the whole
        /// sensor loop, so a sensor without a value ends the scan of that adapter, and the others
        /// are still read.
        /// </summary>
        static Int64 GetNetSpeed()
        {
            var network = computer.Hardware.Where(h => h.HardwareType == HardwareType.Network);
            float downLoad = 0;

            foreach (var item in network)
            {
                try
                {
                    item.Update();
                    foreach (var hardwareSensor in item.Sensors.Where(ss => ss.SensorType == SensorType.Throughput))
                    {
                        if (hardwareSensor.Value.Value > downLoad)
                        {
                            downLoad = hardwareSensor.Value.Value;
                        }
                    }
                }
                catch { }
            }

            return (Int64)(downLoad * 8.0f * 0.0001);
        }

        /// <summary>
        /// Returns the highest temperature of the first storage device, truncated. It returns 0
        /// when that device has no temperature sensor with a value.
        /// </summary>
        static UInt16 GetSSDData()
        {
            var storage = computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Storage);
            // Sensor values are refreshed before they are read.
            storage.Update();

            float tempValue = 0;

            var sensors = storage.Sensors.Where(ss => ss.SensorType == SensorType.Temperature);

            if (sensors.Count() > 0)
            {
                // Max over nullable floats ignores null entries, so one sensor without a reading
                // does not hide the others.
                tempValue = sensors.Max(ss => ss.Value) ?? 0;
            }

            return (UInt16)tempValue;
        }

        /// <summary>
        /// Visitor passed to Computer.Accept once at startup: VisitComputer walks the top-level
        /// hardware, VisitHardware updates each node and recurses into its sub-hardware, and
        /// sensors and parameters need no action.
        /// </summary>
        public class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer computer)
            {
                computer.Traverse(this);
            }
            public void VisitHardware(IHardware hardware)
            {
                hardware.Update();
                foreach (IHardware subHardware in hardware.SubHardware) subHardware.Accept(this);
            }
            public void VisitSensor(ISensor sensor) { }
            public void VisitParameter(IParameter parameter) { }
        }
    }
}
