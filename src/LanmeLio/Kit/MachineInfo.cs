using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Which computer this is and which Windows runs on it. A field Windows does not answer
    /// stays empty.
    /// </summary>
    internal sealed class MachineInfo
    {
        public string Manufacturer;
        public string Model;
        public string ProductVersion;
        public string ProductCode;
        public bool IsLaptop;
        public string OsName;
        public int OsBuild;
        public string OsDisplayVersion;
        public string BiosVersion;
        public DateTime? BiosDate;

        // Manufacturer names start like this; the short name is what the fix steps compare.
        private static readonly string[][] Makers =
        {
            new[] { "HP", "HP" }, new[] { "Hewlett", "HP" }, new[] { "Dell", "Dell" }, new[] { "Lenovo", "Lenovo" },
            new[] { "ASUS", "ASUS" }, new[] { "Acer", "Acer" }, new[] { "Micro-Star", "MSI" }, new[] { "MSI", "MSI" },
            new[] { "Microsoft", "Microsoft" }
        };

        // Words in the manufacturer or model of the common virtual machines. Hyper-V is checked
        // on its own, because a Surface has the same manufacturer.
        private static readonly string[] VmWords = { "VMware", "VirtualBox", "innotek", "QEMU", "KVM", "Xen", "Parallels" };

        /// <summary>
        /// The maker's short name ("HP", "Dell", "Lenovo", "ASUS", "Acer", "MSI", "Microsoft"), or
        /// the manufacturer as Windows gives it for any other maker.
        /// </summary>
        public string Maker
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Manufacturer)) return null;
                string m = Manufacturer.Trim();
                foreach (string[] pair in Makers)
                {
                    if (m.StartsWith(pair[0], StringComparison.OrdinalIgnoreCase)) return pair[1];
                }
                return m;
            }
        }

        /// <summary>
        /// Maker and model, with the maker once: "HP" and "HP EliteBook 840 G6" give
        /// "HP EliteBook 840 G6", "Dell Inc." and "Latitude 5490" give "Dell Latitude 5490".
        /// </summary>
        public string DisplayName
        {
            get
            {
                string maker = Maker;
                if (string.IsNullOrWhiteSpace(Model)) return maker;
                string model = Model.Trim();
                if (maker == null) return model;
                // The manufacturer's first word also counts: "VMware, Inc." and "VMware Virtual Platform".
                string first = Manufacturer.Trim().Split(' ', ',')[0];
                bool named = model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)
                    || model.StartsWith(first, StringComparison.OrdinalIgnoreCase);
                return named ? model : maker + " " + model;
            }
        }

        /// <summary>
        /// VMware, VirtualBox, Hyper-V, QEMU/KVM, Xen or Parallels. Hyper-V is Microsoft with the
        /// model "Virtual Machine"; a Surface, also Microsoft, is not.
        /// </summary>
        public bool IsVirtualMachine
        {
            get
            {
                string both = (Manufacturer ?? "") + " " + (Model ?? "");
                foreach (string w in VmWords)
                {
                    if (both.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                return Maker == "Microsoft" && string.Equals((Model ?? "").Trim(), "Virtual Machine", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Reads this PC through WMI, and the Windows version name from the registry.</summary>
        public static MachineInfo Collect()
        {
            MachineInfo m = new MachineInfo();
            Dictionary<string, object> cs = Wmi.First("SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem");
            m.Manufacturer = Wmi.Str(cs, "Manufacturer");
            m.Model = Wmi.Str(cs, "Model");
            // PCSystemType 2 is a mobile PC.
            m.IsLaptop = Wmi.Long(cs, "PCSystemType") == 2;
            // SystemSKUNumber came with Windows 10; asked on its own so an older Windows keeps the rest.
            m.ProductCode = Wmi.Str(Wmi.First("SELECT SystemSKUNumber FROM Win32_ComputerSystem"), "SystemSKUNumber");
            m.ProductVersion = Wmi.Str(Wmi.First("SELECT Version FROM Win32_ComputerSystemProduct"), "Version");

            Dictionary<string, object> bios = Wmi.First("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            m.BiosVersion = Wmi.Str(bios, "SMBIOSBIOSVersion");
            // A CIM date such as "20190605000000.000000+000"; only the date part is used.
            string released = Wmi.Str(bios, "ReleaseDate");
            DateTime date;
            if (released != null && released.Length >= 8 && DateTime.TryParseExact(released.Substring(0, 8), "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) m.BiosDate = date;

            Dictionary<string, object> os = Wmi.First("SELECT Caption, BuildNumber FROM Win32_OperatingSystem");
            m.OsName = Wmi.Str(os, "Caption");
            int build;
            if (int.TryParse(Wmi.Str(os, "BuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out build)) m.OsBuild = build;
            m.OsDisplayVersion = DisplayVersion();
            return m;
        }

        // "24H2"; Windows 10 before 20H2 has only ReleaseId ("1909"). The 64-bit view, so a 32-bit
        // process reads the same key.
        private static string DisplayVersion()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    return k == null ? null : (k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId")) as string;
                }
            }
            catch (SecurityException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
