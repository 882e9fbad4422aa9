using System;
using System.Runtime.InteropServices;

namespace NvApiBridgeReader
{
    /// <summary>
    /// The driver interface
    /// </summary>
    [Guid("56FB189F-033E-4489-8A54-6F691AF6ED9B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INvApiBridgeInterface
    {    
        /// <summary>
        /// Writes NVApi assembly dump to disk
        /// </summary>
        void Dump();
        
        /// <summary>
        /// Refresh all temperature values
        /// </summary>
        void Refresh();
        
        /// <summary>
        /// virtualize Nvidia GPU with simulated sensors (for system tests)
        /// </summary>
        /// <param name="SensorCount">Count of temperature sensors</param>
        /// <param name="PCB">if true, it toggles this with odd numbers</param>
        /// <param name="CardName">fake name of the GPU (without 'NVIDIA GeForce')</param>
        void Simulate(int SensorCount, bool PCB, string CardName);

        /// <summary>
        /// Get GPU temperature value of specified sensor index
        /// </summary>
        /// <param name="Index">Sensor index</param>
        /// <returns>GPU temperature value</returns>
        int GetSensorTemp(int Index);

        /// <summary>
        /// Get GPU sensor type of specified sensor index
        /// </summary>
        /// <param name="Index">Sensor index</param>
        /// <returns>GPU sensor type value</returns>
        int GetSensorType(int Index);

        /// <summary>
        /// Name of the GPU
        /// </summary>
        string CardName { get; }
        
        
        /// <summary>
        /// The PCIe link width (x4,x8,x16)
        /// </summary>
        int PCIeLinkWidth { get; }
        
        /// <summary>
        /// Count of sensors
        /// </summary>
        int SensorCount { get; }
 
    }
}
