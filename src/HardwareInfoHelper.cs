/*
 * Builds a one-line description of the PC for display from the registry's BIOS values, the Windows
 * product name and build, and Environment data. Manufacturer and product are read first, then the
 * OS name is assembled, and the manufacturer is prefixed to the product only when the product does
 * not already carry a matching brand. The result reads "model (machine) • OS" when a model is
 * known, and "machine • OS (bitness)" otherwise. Any exception along the way yields a simpler
 * string built only from Environment.
 */
using System;

namespace SchoolBellSystem
{
    public static class HardwareInfoHelper
    {
        /// <summary>
        /// Retrieves a clean combined string of the PC's OEM details and active Windows version.
        /// </summary>
        public static string GetInstalledPcSummary()
        {
            // Registry access can throw, for example on missing permissions; the catch turns any
            // failure into a summary that needs no registry at all.
            try
            {
                string manufacturer = "";
                string product = "";

                // 1. Get PC Manufacturer and Model Number directly from system BIOS registers
                using (Microsoft.Win32.RegistryKey biosKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS"))
                {
                    // OpenSubKey returns null when the key is absent, so both strings stay empty
                    // and the summary later uses the machine-name-only format.
                    if (biosKey != null)
                    {
                        // The as cast gives null for values that are not strings, and the coalesce
                        // to empty keeps Trim from throwing.
                        manufacturer = (biosKey.GetValue("SystemManufacturer") as string ?? "").Trim();
                        product = (biosKey.GetValue("SystemProductName") as string ?? "").Trim();
                    }
                }

                // 2. Get Windows Version and Edition (e.g. Windows 11 Professional)
                string osVersion = "";
                using (Microsoft.Win32.RegistryKey osKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (osKey != null)
                    {
                        string productName = osKey.GetValue("ProductName") as string ?? "";
                        string displayVersion = osKey.GetValue("DisplayVersion") as string ?? "";
                        // Windows 11 keeps "Windows 10" in ProductName; its builds start at 22000.
                        int build;
                        // Example: ProductName "Windows 10 Pro" with CurrentBuildNumber "22631"
                        // becomes "Windows 11 Pro"; if the build is missing or not numeric,
                        // TryParse fails and the name is kept.
                        if (productName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(osKey.GetValue("CurrentBuildNumber") as string, out build) && build >= 22000)
                            productName = "Windows 11" + productName.Substring("Windows 10".Length);
                        if (!string.IsNullOrEmpty(productName))
                        {
                            // Example: "Windows 11 Pro" plus "23H2" gives "Windows 11 Pro 23H2";
                            // an empty DisplayVersion adds no trailing space.
                            osVersion = productName + (!string.IsNullOrEmpty(displayVersion) ? " " + displayVersion : "");
                        }
                    }
                }

                // Fallback if registry keys fail
                if (string.IsNullOrEmpty(osVersion))
                {
                    // Reached when the CurrentVersion key is missing or ProductName is empty.
                    osVersion = "Windows " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
                }

                string machine = Environment.MachineName;
                // modelStr stays empty when product is empty or is the placeholder "System Product
                // Name", which selects the second output format.
                string modelStr = "";

                // 3. Smart prefix deduplication logic (Prevents "HP HP.", "Lenovo Lenovo", or "Dell Dell")
                if (!string.IsNullOrEmpty(product) && !product.Equals("System Product Name", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(manufacturer))
                    {
                        string lowerManufacturer = manufacturer.ToLowerInvariant();
                        string lowerProduct = product.ToLowerInvariant();

                        // Lowered copies make the brand checks case-insensitive; "Dell Inc." with
                        // "Dell OptiPlex" fails this prefix test but is caught by the dell branch
                        // below.
                        if (lowerProduct.StartsWith(lowerManufacturer))
                        {
                            // Product already contains manufacturer name at start (e.g. "HP HP ZVR...")
                            modelStr = product;
                        }
                        else if ((lowerManufacturer.Contains("hewlett") || lowerManufacturer.Contains("hp")) && 
                                 (lowerProduct.StartsWith("hp ") || lowerProduct.StartsWith("hpt") || lowerProduct.StartsWith("hp-") || lowerProduct.Contains("hp ")))
                        {
                            // Example: manufacturer "Hewlett-Packard" with product "HP Compaq"
                            // keeps just "HP Compaq".
                            modelStr = product;
                        }
                        else if (lowerManufacturer.Contains("lenovo") && lowerProduct.Contains("lenovo"))
                        {
                            modelStr = product;
                        }
                        else if (lowerManufacturer.Contains("dell") && lowerProduct.Contains("dell"))
                        {
                            modelStr = product;
                        }
                        else
                        {
                            // No brand overlap detected, so both are joined, e.g. "Maker" and
                            // "Model 5" give "Maker Model 5".
                            modelStr = manufacturer + " " + product;
                        }
                    }
                    else
                    {
                        // Without a manufacturer the product name is used alone.
                        modelStr = product;
                    }
                }

                if (!string.IsNullOrEmpty(modelStr))
                {
                    // Example: "Maker Model 5 (LAB-PC) • Windows 11 Pro 23H2".
                    return string.Format("{0} ({1}) • {2}", modelStr, machine, osVersion);
                }
                else
                {
                    // Example: "LAB-PC • Windows 11 Pro 23H2 (64-bit)".
                    return string.Format("{0} • {1} ({2}-bit)", machine, osVersion, Environment.Is64BitOperatingSystem ? "64" : "32");
                }
            }
            catch
            {
                // Environment.OSVersion.VersionString supplies the platform and version numbers
                // without any registry access.
                return string.Format("{0} • Windows PC ({1})", Environment.MachineName, Environment.OSVersion.VersionString);
            }
        }
    }
}
