// Replacement for the HidLibrary package, which no registry here serves. It holds only the
// members that wellerel calls and hands the HID work on to the HidSharp package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace HidLibrary
{
    public static class HidDevices
    {
        /// <summary>
        /// The attached HID interfaces with this vendor id and one of the product ids.
        /// </summary>
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return HidSharp.DeviceList.Local.GetHidDevices(vendorId)
                .Where(d => productIds.Contains(d.ProductID))
                .Select(d => new HidDevice(d))
                .ToList();
        }
    }

    public class HidDeviceCapabilities
    {
        /// <summary>
        /// The input report's length, its report id byte included.
        /// </summary>
        public int InputReportByteLength { get; internal set; }
    }

    public class HidReport
    {
        public HidReport(int size)
        {
            Data = new byte[size];
        }

        public byte[] Data { get; set; }
    }

    public class HidDevice
    {
        readonly HidSharp.HidDevice device;
        readonly object streamLock = new object();
        HidSharp.HidStream stream;

        internal HidDevice(HidSharp.HidDevice device)
        {
            this.device = device;
            Capabilities = new HidDeviceCapabilities { InputReportByteLength = device.GetMaxInputReportLength() };
        }

        public string DevicePath => device.DevicePath;

        public HidDeviceCapabilities Capabilities { get; }

        /// <summary>
        /// False once the device is no longer in the system's device list.
        /// </summary>
        public bool IsConnected =>
            HidSharp.DeviceList.Local.GetHidDevices(device.VendorID, device.ProductID).Any(d => d.DevicePath == DevicePath);

        /// <summary>
        /// Sends report id 0 and then Data as one output report.
        /// </summary>
        public Task<bool> WriteReportAsync(HidReport report, int timeout)
        {
            return Task.Run(() =>
            {
                try
                {
                    HidSharp.HidStream hidStream = Open();
                    hidStream.WriteTimeout = timeout;
                    hidStream.Write(new byte[] { 0 }.Concat(report.Data).ToArray());
                    return true;
                }
                catch (Exception e) when (e is IOException || e is TimeoutException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Reads one input report, its report id first. It gives an empty array when nothing
        /// arrives within the timeout or the device can't be read.
        /// </summary>
        public Task<byte[]> ReadAsync(int timeout)
        {
            return Task.Run(() =>
            {
                byte[] buffer = new byte[Capabilities.InputReportByteLength];
                try
                {
                    HidSharp.HidStream hidStream = Open();
                    hidStream.ReadTimeout = timeout;
                    return buffer.Take(hidStream.Read(buffer, 0, buffer.Length)).ToArray();
                }
                catch (Exception e) when (e is IOException || e is TimeoutException)
                {
                    return new byte[0];
                }
            });
        }

        /// <summary>
        /// Reads one input report as a HidReport; its Data is empty when ReadAsync gives nothing.
        /// </summary>
        public async Task<HidReport> ReadReportAsync(int timeout)
        {
            byte[] bytes = await ReadAsync(timeout);
            return new HidReport(0) { Data = bytes.Skip(1).ToArray() };
        }

        /// <summary>
        /// One stream a device, kept open, so a reply that arrives before the read starts is kept.
        /// </summary>
        HidSharp.HidStream Open()
        {
            lock (streamLock)
            {
                return stream ?? (stream = device.Open());
            }
        }
    }
}
