// Stand-in for the native NVAPI bridge (NvApiBridgeX64.dll) and the NVIDIA card behind it. The card
// is described by environment settings, read at each call: NVAPI_SENSORS (TEMPERATURE:TYPE pairs
// separated by ',', e.g. 61:1,45:8), NVAPI_GPU_NAME and NVAPI_PCIE_LINK_WIDTH.
using System;

namespace NVAPI_Bridge
{
    /// <summary>
    /// The card's driver, as NvApiBridgeReader calls it by reflection
    /// </summary>
    public class NvDriver
    {
        /// <summary>
        /// Reads all temperature sensors of the card
        /// </summary>
        /// <param name="temps">Filled with each sensor's temperature, from index 0</param>
        /// <param name="types">Filled with each sensor's type, from index 0</param>
        /// <returns>Count of sensors</returns>
        public int GetSensors(int[] temps, int[] types)
        {
            string sensors = Environment.GetEnvironmentVariable("NVAPI_SENSORS") ?? "";
            int count = 0;

            foreach (string sensor in sensors.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = sensor.Split(':');
                temps[count] = int.Parse(pair[0]);
                types[count] = int.Parse(pair[1]);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Name of the GPU
        /// </summary>
        /// <returns>GPU name</returns>
        public string GetGPUName()
        {
            return Environment.GetEnvironmentVariable("NVAPI_GPU_NAME") ?? "";
        }

        /// <summary>
        /// The PCIe link width (x4,x8,x16)
        /// </summary>
        /// <returns>Lane count</returns>
        public int GetPCIeLinkWidth()
        {
            return int.Parse(Environment.GetEnvironmentVariable("NVAPI_PCIE_LINK_WIDTH") ?? "0");
        }
    }
}
