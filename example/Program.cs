/*
 * Prints the card name, PCIe link width and each sensor's temperature and type from NvDriver,
 * after a live Refresh or, with "simulate", made-up readings; with "dump" it only writes the
 * report file and prints where it went.
 */
using System;
using System.IO;
using NvApiBridgeReader;

namespace Example
{
    /// <summary>
    /// Shows the GPU temperatures as the gadget does: Example [simulate COUNT PCB NAME | dump]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The using block disposes the driver when Main leaves, including after the early
            // return from the dump branch.
            using (NvDriver driver = new NvDriver())
            {
                if (args.Length > 0 && args[0] == "dump")
                {
                    driver.Dump();
                    // The path is rebuilt here and not returned by Dump, so it has to match the
                    // file name Dump writes.
                    Console.WriteLine(string.Format("Dump written to {0}", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "NVIDIA GPU Temp - Gadget Dump.txt")));
                    return;
                }

                // The simulate form needs three more arguments: count, a true/false PCB flag and a
                // name. A missing one throws IndexOutOfRangeException, and an unparsable one
                // throws FormatException.
                if (args.Length > 0 && args[0] == "simulate")
                    driver.Simulate(int.Parse(args[1]), bool.Parse(args[2]), args[3]);
                else
                    driver.Refresh();

                Console.WriteLine(string.Format("CardName:      {0}", driver.CardName));
                Console.WriteLine(string.Format("PCIeLinkWidth: x{0}", driver.PCIeLinkWidth));
                Console.WriteLine(string.Format("SensorCount:   {0}", driver.SensorCount));
                for (int i = 0; i < driver.SensorCount; i++)
                {
                    Console.WriteLine(string.Format("Sensor[{0}]:     {1}°C, type {2}", i, driver.GetSensorTemp(i), driver.GetSensorType(i)));
                }
            }
        }
    }
}
