/*
 * Loads a bridge assembly for the process bitness by reflection and serves GPU sensor readings to
 * COM clients through INvApiBridgeInterface. The constructor resolves the bridge type, its methods
 * and the WMI card name; a failure is caught and stored as text rather than thrown. Refresh asks
 * the bridge to fill fresh 64-slot temperature and type arrays and caches the returned count and
 * link width, which the getters then read. Simulate fills the same fields with random values
 * without using the bridge. Dump combines WMI data, direct bridge calls and a Refresh into a text
 * report on the desktop.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Management;

namespace NvApiBridgeReader
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach the members only through
    /// INvApiBridgeInterface.
    /// </summary>
    [Guid("75720057-7183-4546-8960-47D3C4F809F8")]
    [ClassInterface(ClassInterfaceType.None)]
    public class NvDriver : INvApiBridgeInterface, IDisposable
    {
        /// <summary>
        /// Parallel arrays indexed by sensor; only the first count entries carry data, and Refresh
        /// and Simulate replace both arrays on each call.
        /// </summary>
        int[] temps = new int[64];
        int[] types = new int[64];
        string name = "";
        string module = "";
        string moduleversion = "";
        string driverversion = "";
        /// <summary>
        /// Stays empty unless InitLib fails; Dump appends it when it is non-empty.
        /// </summary>
        string initException = "";
        /// <summary>
        /// Set only when InitLib reaches the matching steps, so these fields stay null after an
        /// early load failure.
        /// </summary>
        object bridge;
        MethodInfo getSensorsMethod;
        MethodInfo getGPUNameMethod;
        MethodInfo getPCIeLinkWidthMethod;

        /// <summary>
        /// Refresh does nothing unless this is true, leaving the earlier values in place.
        /// </summary>
        bool initSuccess = false;
        int count = 0;
        int linkwidth = 0;

        /// <summary>
        /// Constructor and initialization, loads external DLL
        /// </summary>
        public NvDriver()
        {
            InitLib();
        }

        /// <summary>
        /// Converts a type code into a three-letter label for the dump. Codes 1, 2, 4 and 8 are
        /// single bits and 15 is all four combined; any other value, such as 3, gives "UNW".
        /// </summary>
        private string TranslateSensorType(int sensorType)
        {
            switch (sensorType)
            {
                case 0:
                    return "NON";
                case 1:
                    return "GPU";
                case 2:
                    return "RAM";
                case 4:
                    return "PWR";
                case 8:
                    return "PCB";
                case 15:
                    return "ALL";
                case -1:
                default:
                    return "UNW";
            }
        }

        /// <summary>
        /// Get the OS version string
        /// </summary>
        /// <returns>OS version string</returns>
        private string GetOSVersionWMI()
        {
            ManagementScope scope = new ManagementScope(@"\\.\root\CIMV2");
            ObjectQuery q = new ObjectQuery(@"Select * from Win32_OperatingSystem ");
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
            using (ManagementObjectCollection c = s.Get())
            {
                foreach (ManagementObject m in c)
                {
                    // This label is built every time but is used only when the major version is
                    // above zero.
                    string spv = "SP" + m["ServicePackMajorVersion"].ToString();
                    string oa = "";
                    // A failure to read OSArchitecture leaves it empty.
                    try { oa = (string)m["OSArchitecture"]; } catch { }
                    // Only the first instance is used. Example: caption "X " with SP 0 and
                    // "64-bit" becomes "X" + " " + " 64-bit", which gives "X  64-bit" after the
                    // outer Trim; the inner double space remains.
                    return string.Format("{0}{1}{2}", ((string)m["Caption"]).Trim(), " " + 
                        ((ushort)m["ServicePackMajorVersion"] > 0 ? spv : ""), " " + oa).Trim();
                }
            }

            // Reached only when the query returns no instance.
            return "";
        }

        private string GetGPUNameWMI()
        {
            ManagementScope scope = new ManagementScope(@"\\.\root\CIMV2");
            ObjectQuery q = new ObjectQuery(@"Select Name, DriverVersion from Win32_VideoController ");
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, q))
            using (ManagementObjectCollection c = s.Get())
            {
                foreach (ManagementObject m in c)
                {
                    // The prefix match ignores case, and the first matching controller wins.
                    if (((string)m["Name"]).ToUpper().StartsWith("NVIDIA"))
                    {
                        // This side effect is the only place driverversion is set, which is why
                        // Dump calls this method before printing the driver version.
                        driverversion = ((string)m["DriverVersion"]).Trim();
                        // Substring(6) drops the six-character prefix; for example "NVIDIA Card A"
                        // becomes "Card A".
                        return ((string)m["Name"]).Substring(6).Trim();
                    }
                }
            }

            // When no controller matches, driverversion keeps its earlier value.
            return "No NVIDIA Card!";
        }

        /// <summary>
        /// Loads external DLL file (x64 or x86), loads api method refs and GPU name string
        /// </summary>
        private void InitLib()
        {
            try
            {
                // IntPtr.Size is 8 in a 64-bit process, so the bridge bitness matches the process.
                if (IntPtr.Size == 8)
                    module = @"NvApiBridgeX64.dll";
                else
                    module = @"NvApiBridgeX86.dll";

                // The path is relative to this assembly's own folder, not the working directory.
                Assembly a = Assembly.LoadFrom(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName + '\\' + module);
                Type t = a.GetType("NVAPI_Bridge.NvDriver");
                moduleversion = a.GetName().Version.ToString();
                bridge = Activator.CreateInstance(t);

                // GetMethod returns null for a missing method, so that case is not detected here;
                // it only shows up at the first Invoke.
                getSensorsMethod = t.GetMethod("GetSensors");
                getGPUNameMethod = t.GetMethod("GetGPUName");
                getPCIeLinkWidthMethod = t.GetMethod("GetPCIeLinkWidth");

                // The card name comes from WMI, not from the bridge's GetGPUName.
                name = GetGPUNameWMI();

                // Set only after every step above has completed without an exception.
                initSuccess = true;
            }
            catch (Exception ex)
            {
                // Keeps the whole inner-exception chain so that Dump can report it.
                initException = RecurseException(ex);
                initSuccess = false;
            }
        }

        #region SDK Methodes

        /// <summary>
        /// Calls the external API dll (x64 or x86) and collects all temperatures.
        /// </summary>
        public void Refresh()
        {
            if (initSuccess)
            {
                // Fresh zeroed arrays are passed to GetSensors, which fills them; its return value
                // becomes count.
                temps = new int[64];
                types = new int[64];
                this.count = (int)getSensorsMethod.Invoke(bridge, new object[2] { temps, types });
                // linkwidth stays 0 until the first successful Refresh.
                this.linkwidth = (int)getPCIeLinkWidthMethod.Invoke(bridge, null);
            }
        }

        /// <summary>
        /// Generates random temperature values, for testing purposes
        /// </summary>
        /// <param name="SensorCount">Count of temperature sensors</param>
        /// <param name="PCB">if true, it toggles this with odd numbers</param>
        /// <param name="CardName">fake name of the GPU (without 'NVIDIA GeForce')</param>
        public void Simulate(int SensorCount, bool PCB, string CardName)
        {
            // Runs even when initialization failed. The name it sets survives a later Refresh,
            // which replaces only the count, the arrays and the link width.
            temps = new int[64];
            types = new int[64];
            name = CardName;
            this.count = SensorCount;
            Random r = new Random();

            // A SensorCount above 64 throws at index 64; a zero or negative count fills nothing.
            for (int i = 0; i < this.count; i++)
            {
                // The upper bound is exclusive, so the values range from 49 to 88.
                temps[i] = r.Next(49, 89);
                // For example, count 3 with PCB true gives the types 1, 8, 1 (GPU, PCB, GPU).
                types[i] = (i % 2 != 0 && PCB) ? 8 : 1;
            }
        }

        /// <summary>
        /// Get GPU temperature value of specified sensor index
        /// </summary>
        /// <param name="Index">Sensor index</param>
        /// <returns>GPU temperature value</returns>
        public int GetSensorTemp(int Index)
        {
            // Only the upper bound is checked, so a negative Index throws
            // IndexOutOfRangeException.
            if (Index < count)
                return temps[Index];
            else
                return 0;
        }

        /// <summary>
        /// Get GPU sensor type of specified sensor index
        /// </summary>
        /// <param name="Index">Sensor index</param>
        /// <returns>GPU sensor type value</returns>
        public int GetSensorType(int Index)
        {
            if (Index < count)
                return types[Index];
            else
                return 0;
        }

        /// <summary>
        /// Name of the GPU
        /// </summary>
        public string CardName
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// The PCIe link width (x4,x8,x16)
        /// </summary>
        public int PCIeLinkWidth
        {
            get
            {
                return this.linkwidth;
            }
        }

        /// <summary>
        /// Count of sensors
        /// </summary>
        public int SensorCount
        {
            get
            {
                return this.count;
            }
        }

        #endregion

        /// <summary>
        /// Write informations of initialization into a textfile
        /// </summary>
        public void Dump()
        {
            StringBuilder content = new StringBuilder();

            // If any step inside fails, the remaining lines are skipped, but the exception text is
            // appended and the file is still written.
            try
            {
                content.AppendLine(string.Format("######## NVIDIA GPU Temp - Gadget Dump ########"));
                content.AppendLine(string.Format("-----------------------------------------------"));

                content.AppendLine(string.Format("OS Version:       {0}", GetOSVersionWMI()));
                content.AppendLine(string.Format("RuntimeVersion:   {0}", Assembly.GetExecutingAssembly().ImageRuntimeVersion));
                content.AppendLine(string.Format("CardName (WMI):   {0}", GetGPUNameWMI()));
                content.AppendLine(string.Format("DriverVersion:    {0}", driverversion));
                content.AppendLine(string.Format("-----------------------------------------------"));
                content.AppendLine(string.Format("ReaderBuild:      {0}", (IntPtr.Size == 8 ? "x64" : "x86")));
                content.AppendLine(string.Format("ReaderVersion:    {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                content.AppendLine(string.Format("ReaderDirectory:  \\{0}", new DirectoryInfo(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName).Name));
                content.AppendLine(string.Format("-----------------------------------------------"));
                content.AppendLine(string.Format("BridgeModule:     {0}", module));
                content.AppendLine(string.Format("ModuleVersion:    {0}", moduleversion));
                content.AppendLine(string.Format("-----------------------------------------------"));
                // These calls go straight to the bridge, so after a failed load the null method
                // reference throws and is recorded below.
                content.AppendLine(string.Format("CardName (NVAPI): {0}", getGPUNameMethod.Invoke(bridge, null)));
                content.AppendLine(string.Format("PCIe Link Width:  x{0}", getPCIeLinkWidthMethod.Invoke(bridge, null)));
                content.AppendLine(string.Format("-----------------------------------------------"));
                // Refresh updates count and the arrays so that the sensor lines below reflect a
                // fresh read.
                Refresh();
                content.AppendLine(string.Format("SensorCount:      {0}", this.count));
                for (int i = 0; i < this.count; i++)
                {
                    content.AppendLine(string.Format("Sensor[{0}] ({2}):  {1}°C", i, this.temps[i], TranslateSensorType(this.types[i])));
                }
            }
            catch (Exception ex)
            {
                content.AppendLine(RecurseException(ex));
            }
            // Appended outside the try, so the initialization failure appears even when the
            // section above failed.
            if (!initException.Equals(""))
            {
                content.AppendLine(initException);
            }
            content.AppendLine(string.Format("-----------------------------------------------"));
            content.AppendLine(string.Format("###############################################"));


            // Overwrites any earlier dump. This write is outside the try, so an I/O failure here
            // reaches the caller.
            File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\NVIDIA GPU Temp - Gadget Dump.txt", content.ToString());
        }

        /// <summary>
        /// Helper which loops recursively through exceptions to get all layers.
        /// </summary>
        /// <param name="ex">First exception</param>
        /// <returns></returns>
        private string RecurseException(Exception ex)
        {
            // Each layer adds its message, type and stack trace, from the outermost exception
            // inward.
            string details = string.Format("\r\n{0} ({1}) -> \r\n{2}\r\n", ex.Message, ex.GetType(), ex.StackTrace);

            if (ex.InnerException != null)
                details += RecurseException(ex.InnerException);

            return details;
        }

        /// <summary>
        /// Releases nothing; the loaded bridge assembly and instance remain.
        /// </summary>
        public void Dispose()
        {
            return;
        }
    }
}
