using System;
using System.IO;
using Xunit;

namespace NvApiBridgeReader.Tests
{
    /// <summary>
    /// NvDriver over the stand-ins for WMI and the bridge, which read the settings set here at each call
    /// </summary>
    public class NvDriverTests
    {
        /// <summary>
        /// Writes all four settings every time, so a test starts from none of an earlier test's
        /// values; the fixed name and width are where the "GeForce GTX 1080" and 16 expectations
        /// come from.
        /// </summary>
        static void Card(string videoControllers, string sensors)
        {
            Environment.SetEnvironmentVariable("WMI_VIDEO_CONTROLLERS", videoControllers);
            Environment.SetEnvironmentVariable("NVAPI_SENSORS", sensors);
            Environment.SetEnvironmentVariable("NVAPI_GPU_NAME", "GeForce GTX 1080");
            Environment.SetEnvironmentVariable("NVAPI_PCIE_LINK_WIDTH", "16");
        }

        [Fact]
        public void RefreshReadsTheLiveCard()
        {
            // The Intel adapter is listed before the NVIDIA one; "61:1,45:8" gives two sensors,
            // 61°C of type 1 and 45°C of type 8.
            Card("Intel(R) UHD Graphics 630=27.20.100.8681;NVIDIA GeForce GTX 1080=27.21.14.5671", "61:1,45:8");
            NvDriver driver = new NvDriver();
            driver.Refresh();

            Assert.Equal(2, driver.SensorCount);
            Assert.Equal(new[] { 61, 45 }, new[] { driver.GetSensorTemp(0), driver.GetSensorTemp(1) });
            Assert.Equal(new[] { 1, 8 }, new[] { driver.GetSensorType(0), driver.GetSensorType(1) });
            Assert.Equal(16, driver.PCIeLinkWidth);
            Assert.Equal("GeForce GTX 1080", driver.CardName);
            // Index 2 is past the count of 2, and both getters are expected to return 0 rather
            // than throw.
            Assert.Equal(0, driver.GetSensorTemp(2));
            Assert.Equal(0, driver.GetSensorType(2));
        }

        [Fact]
        public void CardNameSaysWhenNoNvidiaAdapterIsListed()
        {
            Card("Intel(R) UHD Graphics 630=27.20.100.8681", "61:1");

            // CardName is read with no Refresh call and is expected to fall back to this text.
            Assert.Equal("No NVIDIA Card!", new NvDriver().CardName);
        }

        [Fact]
        public void SimulateTogglesPcbOnOddSensors()
        {
            NvDriver driver = new NvDriver();
            // With the PCB flag on, odd indices are expected to report type 8 and even ones type
            // 1, each temperature in 49 to 88 inclusive.
            driver.Simulate(3, true, "GeForce Test");

            Assert.Equal(3, driver.SensorCount);
            Assert.Equal("GeForce Test", driver.CardName);
            Assert.Equal(new[] { 1, 8, 1 }, new[] { driver.GetSensorType(0), driver.GetSensorType(1), driver.GetSensorType(2) });
            for (int i = 0; i < 3; i++)
            {
                Assert.InRange(driver.GetSensorTemp(i), 49, 88);
            }

            // With the flag off, every sensor is expected to report type 1.
            driver.Simulate(3, false, "GeForce Test");
            Assert.Equal(new[] { 1, 1, 1 }, new[] { driver.GetSensorType(0), driver.GetSensorType(1), driver.GetSensorType(2) });
        }

        [Fact]
        public void DumpWritesTheReportToTheDesktop()
        {
            Card("NVIDIA GeForce GTX 1080=27.21.14.5671", "61:1,45:8,50:2,55:4,60:15,65:3");
            // CreateDirectory makes sure the desktop folder exists and returns its full path;
            // deleting the file first keeps a report from an earlier run from passing the checks.
            string desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)).FullName;
            string file = Path.Combine(desktop, "NVIDIA GPU Temp - Gadget Dump.txt");
            File.Delete(file);

            new NvDriver().Dump();

            string[] report = File.ReadAllLines(file);
            Assert.Contains(string.Format("OS Version:       {0}  {1}", Environment.OSVersion.VersionString, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"), report);
            Assert.Contains("CardName (WMI):   GeForce GTX 1080", report);
            Assert.Contains("DriverVersion:    27.21.14.5671", report);
            Assert.Contains("BridgeModule:     NvApiBridgeX64.dll", report);
            Assert.Contains("CardName (NVAPI): GeForce GTX 1080", report);
            Assert.Contains("PCIe Link Width:  x16", report);
            Assert.Contains("SensorCount:      6", report);
            // The six sensors cover the types 1, 8, 2, 4, 15 and 3, one per label from GPU through
            // UNW.
            Assert.Contains("Sensor[0] (GPU):  61°C", report);
            Assert.Contains("Sensor[1] (PCB):  45°C", report);
            Assert.Contains("Sensor[2] (RAM):  50°C", report);
            Assert.Contains("Sensor[3] (PWR):  55°C", report);
            Assert.Contains("Sensor[4] (ALL):  60°C", report);
            Assert.Contains("Sensor[5] (UNW):  65°C", report);
        }
    }
}
