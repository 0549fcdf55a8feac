/*
 * Gathers a read-only Snapshot of what the machine shows about its battery. It covers the model
 * and chassis from WMI, the Windows and kernel power status, battery devices from SetupAPI, each
 * battery bay queried by IOCTL, driver files and services, firmware tables, event logs and a
 * powercfg battery report. Read runs these steps in a fixed order and reports progress through an
 * optional callback. The probing methods catch the errors they expect and leave a field empty or
 * default rather than fail. ReadWatch reuses ReadPower, ReadDevices and ReadSlots on a scratch
 * Snapshot for the frequent Watch sample, and byte and XML decoding is left to Parse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery {
    // Everything one read-only look at the battery can find out. A Probe that cannot see
    // something leaves that field empty rather than guessing.
    internal static class Probe {
        /// <summary>
        /// Caps each ReadLog call, so each of the two logs adds at most 3000 events; records
        /// without a time still count toward the cap.
        /// </summary>
        private const int MaxEvents = 3000;

        /// <summary>
        /// SetupAPI flags: DigcfDeviceInterface with DigcfPresent lists only interfaces of attached
        /// devices, while the battery-class device walk passes 0 and so also sees devices not
        /// present.
        /// </summary>
        private const int DigcfPresent = 0x02;
        private const int DigcfAllClasses = 0x04;
        private const int DigcfDeviceInterface = 0x10;
        private const int CrSuccess = 0;
        private const int DnHasProblem = 0x400;
        private const int SystemBatteryState = 5;
        private const int DevPropTypeString = 18;
        private const int DevPropTypeFileTime = 16;
        /// <summary>
        /// CreateFile arguments that open a battery interface path for reading while other handles
        /// to it stay usable.
        /// </summary>
        private const uint GenericRead = 0x80000000u;
        private const uint FileShareReadWrite = 3u;
        private const uint OpenExisting = 3u;
        /// <summary>
        /// Battery IOCTL codes sent through DeviceIoControl by ReadSlot and Text.
        /// </summary>
        private const uint IoctlBatteryQueryTag = 0x294040u;
        private const uint IoctlBatteryQueryInformation = 0x294044u;
        private const uint IoctlBatteryQueryStatus = 0x29404Cu;
        /// <summary>
        /// Information levels that Text writes into byte 4 of a BATTERY_QUERY_INFORMATION buffer.
        /// </summary>
        private const int BatteryDeviceName = 4;
        private const int BatteryManufactureName = 6;
        /// <summary>
        /// Stored as a bay's Error when the bay answers but reports tag 0, so an empty bay reads
        /// the same as a missing one.
        /// </summary>
        private const int ErrorFileNotFound = 2;
        /// <summary>
        /// Provider codes passed to GetSystemFirmwareTable by ReadFirmware.
        /// </summary>
        private const uint FirmwareAcpi = 0x41435049u;
        private const uint FirmwareRsmb = 0x52534D42u;

        /// <summary>
        /// Fills a fresh Snapshot. Each stage message is sent before the work it names, so a
        /// listener shows what is in progress; the WMI battery count, icon policy and report steps
        /// run under the message before them.
        /// </summary>
        public static Snapshot Read(Action<string> stage) {
            Snapshot s = new Snapshot();
            s.Taken = DateTime.Now;

            Stage(stage, "Reading the laptop model and the Windows power status…");
            s.Machine = MachineInfo.Collect();

            // PCSystemType is copied only when WMI returns it, so PcSystemType keeps its default
            // otherwise.
            Dictionary<string, object> cs = Wmi.First("SELECT PCSystemType FROM Win32_ComputerSystem");
            long? pcSystemType = Wmi.Long(cs, "PCSystemType");
            if (pcSystemType.HasValue) s.PcSystemType = (int)pcSystemType.Value;
            s.Chassis = Wmi.Longs(
                Wmi.First("SELECT ChassisTypes FROM Win32_SystemEnclosure"), "ChassisTypes");

            s.Power = ReadPower();
            s.Kernel = ReadKernel();
            Stage(stage, "Looking for battery devices, including hidden ones…");
            ReadDevices(s);
            Stage(stage, "Asking every battery bay directly…");
            s.Slots = ReadSlots();
            ReadWmiBatteries(s);
            Stage(stage, "Checking the battery drivers…");
            ReadDrivers(s);
            Stage(stage, "Reading what the laptop firmware describes…");
            s.Firmware = ReadFirmware();
            s.IconHiddenByPolicy = IconHidden();
            Stage(stage, "Searching the Windows logs for the last sign of the battery…");
            ReadEvents(s);
            // The report is written to the system's temporary folder and read back.
            s.Report = ReadReport();
            return s;
        }

        /// <summary>
        /// Lets Read run with a null callback and no progress listener.
        /// </summary>
        private static void Stage(Action<string> stage, string text) {
            if (stage != null) stage(text);
        }

        // One judgement's worth of facts, read again every couple of seconds while Watch is open.
        public static WatchSample ReadWatch() {
            WatchSample w = new WatchSample();
            w.Time = DateTime.Now;
            PowerStatusFacts p = ReadPower();
            // ACLineStatus 255 is the API's unknown value, so AC counts as not known even when the
            // call itself succeeded.
            w.AcKnown = p.Known && p.Ac != 255;
            w.OnAc = p.OnAc;
            // The scratch Snapshot lets the sample reuse ReadDevices and the Snapshot's derived
            // lists without a full Read; only devices, slots and power are filled in.
            Snapshot once = new Snapshot();
            ReadDevices(once);
            // The first present battery device decides DeviceListed and Problem; with none,
            // Problem is 0.
            PnpItem present = once.PresentBatteries.FirstOrDefault();
            w.DeviceListed = present != null;
            w.Problem = present == null ? 0 : present.Problem;
            // Slots and Power are put on the scratch snapshot before its LaptopSlots and
            // BatteryRead are consulted.
            once.Slots = ReadSlots();
            once.Power = p;
            SlotReading held = once.LaptopSlots.FirstOrDefault(x => x.HasBattery);
            w.Slot = held;
            w.Present = once.BatteryRead;
            // A bay that holds a battery answers for the charge; the system's power status is used
            // only when no bay does.
            if (held != null) {
                // A bay that gave no percent falls back to the power-status percent; volts come
                // only from a bay.
                w.Percent = held.Percent ?? p.PercentValue;
                w.Volts = held.Volts;
                w.Charging = held.Charging;
            } else if (w.Present) {
                w.Percent = p.PercentValue;
                // Value 8 in BatteryFlag is the charging bit; an unknown flag leaves Charging
                // false. With no bay and Present false, Percent, Volts and Charging keep their
                // defaults.
                w.Charging = p.FlagKnown && (p.Flag & 8) != 0;
            }
            return w;
        }

        // SYSTEM_POWER_STATUS: the OS's own view - whether the laptop is on AC or on a battery, and
        // whether there is one.
        public static PowerStatusFacts ReadPower() {
            PowerStatusFacts f = new PowerStatusFacts();
            NativeMethods.SystemPowerStatus raw;
            // On failure Known stays false and the other fields keep their defaults, which is how
            // ReadWatch tells a real reading from none.
            if (!NativeMethods.GetSystemPowerStatus(out raw)) return f;
            f.Known = true;
            f.Ac = raw.ACLineStatus;
            f.Flag = raw.BatteryFlag;
            f.Percent = raw.BatteryLifePercent;
            return f;
        }

        // CallNtPowerInformation(SystemBatteryState) - the power manager's own accounting.
        private static KernelBattery ReadKernel() {
            // 32 bytes, sized for what Parse.SystemBatteryState reads; a nonzero status or a
            // missing export yields an empty KernelBattery instead of an exception.
            byte[] raw = new byte[32];
            try {
                if (NativeMethods.CallNtPowerInformation(SystemBatteryState,
                    IntPtr.Zero, 0, raw, (uint)raw.Length) != 0) {
                    return new KernelBattery();
                }
                return Parse.SystemBatteryState(raw);
            } catch (DllNotFoundException) {
                return new KernelBattery();
            } catch (EntryPointNotFoundException) {
                return new KernelBattery();
            }
        }

        // WMI's own count of batteries, and the power manager's BatteryStatus instances told apart
        // by whether a UPS (HID) or the laptop (ACPI) supplies them.
        private static void ReadWmiBatteries(Snapshot s) {
            // Only the number of Win32_Battery rows is kept.
            s.Win32Batteries = Wmi.Query("root\\cimv2",
                "SELECT BatteryStatus FROM Win32_Battery", 6000).Count;
            foreach (Dictionary<string, object> r in Wmi.Query(
                "root\\wmi", "SELECT InstanceName, Tag FROM BatteryStatus", 6000)) {
                string name = Wmi.Str(r, "InstanceName") ?? string.Empty;
                long? tag = Wmi.Long(r, "Tag");
                // Rows with Tag 0 are skipped, the same rule ReadSlot uses for an empty bay; a row
                // without Tag reads as null, is not equal to 0 and still counts.
                if (tag == 0) continue;
                // Names beginning with neither prefix are counted in neither total.
                if (name.StartsWith("HID", StringComparison.OrdinalIgnoreCase)) s.WmiUpsBatteries++;
                else if (name.StartsWith("ACPI", StringComparison.OrdinalIgnoreCase)) s.WmiLaptopBatteries++;
            }
        }

        // Everything Windows calls a battery, wherever its bus enumerator put it.
        private static void ReadDevices(Snapshot s) {
            // Cleared first so calling again on the same Snapshot does not list devices twice.
            s.Devices.Clear();
            // Case-insensitive and shared by both passes, so a device found in both is listed
            // once, as the first pass saw it.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // DevicesRead ends false only when neither device set could be walked.
            bool any = false;
            try {
                // Every device under the ACPI enumerator, then every device of the battery class.
                IntPtr acpi = NativeMethods.SetupDiGetClassDevsW(IntPtr.Zero, "ACPI",
                    IntPtr.Zero, DigcfAllClasses);
                any |= Enumerate(acpi, s, seen);
                Guid battery = NativeMethods.BatteryClass;
                IntPtr set = NativeMethods.SetupDiGetClassDevsW(ref battery, null, IntPtr.Zero, 0);
                any |= Enumerate(set, s, seen);
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
            s.DevicesRead = any;
            // Ordered by DeviceKind's numeric value, present before absent within a kind; OrderBy
            // is stable, so remaining ties keep enumeration order.
            s.Devices = s.Devices.OrderBy(d => (int)d.Kind).ThenBy(d => d.Present ? 0 : 1).ToList();
        }

        /// <summary>
        /// Walks one device information set, adding battery-related devices not yet in seen. It
        /// owns set and destroys it once the handle is valid. It returns true once the set was
        /// walked, even if nothing was added, and false for a null or invalid handle.
        /// </summary>
        private static bool Enumerate(IntPtr set, Snapshot s, HashSet<string> seen) {
            if (set == IntPtr.Zero || set.ToInt64() == -1) return false;
            try {
                // Stops at the first index SetupDiEnumDeviceInfo rejects, the end of the list, or
                // after 4000 devices.
                for (int i = 0; i < 4000; i++) {
                    NativeMethods.SpDevInfoData data = new NativeMethods.SpDevInfoData();
                    data.cbSize = Marshal.SizeOf(typeof(NativeMethods.SpDevInfoData));
                    if (!NativeMethods.SetupDiEnumDeviceInfo(set, i, ref data)) break;

                    StringBuilder sb = new StringBuilder(512);
                    int needed;
                    // A device whose instance ID does not fit the 512-character buffer or cannot
                    // be read is skipped.
                    if (!NativeMethods.SetupDiGetDeviceInstanceIdW(set, ref data, sb, sb.Capacity, out needed)) continue;
                    string instance = sb.ToString();
                    string classGuid = "{" + data.ClassGuid.ToString() + "}";

                    // Only ACPI devices with these two ID prefixes, or devices of the battery
                    // class, go further; the rest of the ACPI set is dropped here.
                    bool acpiPower = instance.StartsWith("ACPI\\PNP0C0", StringComparison.OrdinalIgnoreCase)
                        || instance.StartsWith("ACPI\\ACPI0003", StringComparison.OrdinalIgnoreCase);
                    bool batteryClass = data.ClassGuid == NativeMethods.BatteryClass;
                    if (!acpiPower && !batteryClass) continue;

                    string service = Str(set, ref data, ref NativeMethods.KeyService);

                    DeviceKind? kind = Parse.KindOf(instance, service, classGuid);
                    // A null kind from Parse.KindOf drops the device; the seen check runs second,
                    // so only kept devices claim their ID.
                    if (kind == null || !seen.Add(instance)) continue;

                    PnpItem it = new PnpItem();
                    it.Kind = kind.Value;
                    it.Service = service;
                    it.Name = Str(set, ref data, ref NativeMethods.KeyFriendlyName) ?? Str(set, ref data, ref NativeMethods.KeyDeviceDesc);
                    // For a UPS, a maker found in the instance ID replaces the property name; with
                    // no maker the friendly or description name stays.
                    if (it.Kind == DeviceKind.UpsBattery) {
                        string maker = Parse.UpsMaker(instance);
                        if (maker != null) it.Name = maker + " USB UPS";
                    }
                    int flags, problem;
                    // A failed status call marks the device not present; Problem is kept only when
                    // the node has DN_HAS_PROBLEM set, otherwise it is 0.
                    int r = NativeMethods.CM_Get_DevNode_Status(out flags, out problem, data.DevInst, 0);
                    it.Present = (r == CrSuccess);
                    it.Problem = (r == CrSuccess && (flags & DnHasProblem) != 0) ? problem : 0;

                    it.DriverProvider = Str(set, ref data, ref NativeMethods.KeyDriverProvider);
                    it.DriverVersion = Str(set, ref data, ref NativeMethods.KeyDriverVersion);
                    it.DriverInf = Str(set, ref data, ref NativeMethods.KeyDriverInf);
                    it.Installed = Date(set, ref data, ref NativeMethods.KeyInstallDate);
                    it.LastArrival = Date(set, ref data, ref NativeMethods.KeyLastArrival);
                    it.LastRemoval = Date(set, ref data, ref NativeMethods.KeyLastRemoval);
                    s.Devices.Add(it);
                }
                return true;
            } finally {
                NativeMethods.SetupDiDestroyDeviceInfoList(set);
            }
        }

        // Raw bytes of one device property, or null where the property is not there for this object.
        private static byte[] Prop(IntPtr set, ref NativeMethods.SpDevInfoData data, ref NativeMethods.DevPropKey key, out int type) {
            // A property larger than the fixed 1024 bytes makes the call fail and so returns null;
            // on success the array is cut to the reported size, so a 40-byte value comes back as
            // 40 bytes.
            byte[] buffer = new byte[1024];
            int required;
            if (NativeMethods.SetupDiGetDevicePropertyW(set, ref data, ref key, out type, buffer, buffer.Length, out required, 0)) {
                Array.Resize(ref buffer, Math.Min(required, buffer.Length));
                return buffer;
            }
            return null;
        }

        private static string Str(IntPtr set, ref NativeMethods.SpDevInfoData data, ref NativeMethods.DevPropKey key) {
            int type;
            byte[] b = Prop(set, ref data, ref key, out type);
            // Only a string-typed value is decoded, as UTF-16; trailing NULs and surrounding
            // spaces are trimmed, and a blank value becomes null so callers can chain with ??.
            if (b == null || type != DevPropTypeString) return null;
            string value = Encoding.Unicode.GetString(b).TrimEnd('\0').Trim();
            return value.Length == 0 ? null : value;
        }

        private static DateTime? Date(IntPtr set, ref NativeMethods.SpDevInfoData data, ref NativeMethods.DevPropKey key) {
            int type;
            byte[] b = Prop(set, ref data, ref key, out type);
            // A FILETIME needs 8 bytes; a value FromFileTime cannot represent gives null rather
            // than an exception.
            if (b == null || type != DevPropTypeFileTime || b.Length < 8) return null;
            long ft = BitConverter.ToInt64(b, 0);
            try { return DateTime.FromFileTime(ft); } catch (ArgumentOutOfRangeException) { return null; }
        }

        // Every battery bay, the laptop's own and any UPS presented as a battery, asked directly.
        public static List<SlotReading> ReadSlots() {
            // Each path's SlotReading is added before the open, so a bay that cannot be opened
            // still appears with Opened false and Error set. A missing DLL ends the walk and
            // returns the bays gathered so far.
            List<SlotReading> slots = new List<SlotReading>();
            try {
                foreach (string path in InterfacePaths()) {
                    SlotReading r = new SlotReading();
                    // Parse.IsHidPath decides UPS from the path alone, before any I/O.
                    r.Ups = Parse.IsHidPath(path);
                    slots.Add(r);
                    using (Microsoft.Win32.SafeHandles.SafeFileHandle h = NativeMethods.CreateFileW(
                        path,
                        // Read access only, shared for reading and writing.
                        GenericRead,
                        FileShareReadWrite,
                        IntPtr.Zero, OpenExisting, 0, IntPtr.Zero)) {
                        if (h.IsInvalid) {
                            r.Error = Marshal.GetLastWin32Error();
                            // continue leaves the using block, which still disposes the invalid
                            // handle.
                            continue;
                        }
                        r.Opened = true;
                        ReadSlot(h, r);
                    }
                }
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
            return slots;
        }

        /// <summary>
        /// Fills r in three steps against one tag: information, identity text, then live status. A
        /// step after the tag that fails leaves only its own fields unset, and the later steps
        /// still run.
        /// </summary>
        private static void ReadSlot(Microsoft.Win32.SafeHandles.SafeFileHandle h, SlotReading r) {
            // IOCTL_BATTERY_QUERY_TAG with a timeout of 0: this never waits for a battery to appear.
            int returned;
            byte[] tag = new byte[4];
            // A failed tag query stores the Win32 error and leaves HasBattery false.
            if (!NativeMethods.DeviceIoControl(h, IoctlBatteryQueryTag, new byte[4], 4, tag, 4, out returned, IntPtr.Zero)) {
                r.Error = Marshal.GetLastWin32Error();
                return;
            }
            if (BitConverter.ToUInt32(tag, 0) == 0) {
                // No tag is no battery.
                r.Error = ErrorFileNotFound;
                return;
            }
            r.HasBattery = true;

            // BATTERY_QUERY_INFORMATION on the tag just read; BATTERY_INFORMATION is 36 bytes.
            byte[] query = new byte[12];
            // Only the tag is copied; the other 8 bytes stay zero, which selects information level
            // 0 with an AtRate of 0.
            Array.Copy(tag, query, 4);
            byte[] info = new byte[36];
            // Stays 0 when the information query fails or comes back short, and is still handed to
            // Parse.BatteryStatus.
            uint fullCharged = 0;
            // A reply shorter than 36 bytes is ignored rather than parsed in part.
            if (NativeMethods.DeviceIoControl(h, IoctlBatteryQueryInformation, query, 12, info, info.Length, out returned, IntPtr.Zero)
                && returned >= info.Length) {
                Parse.BatteryInformation(info, r);
                fullCharged = Parse.FullChargedRaw(info);
            }

            // Identity is read a level at a time: the device name, then the manufacturer.
            r.Name = Text(h, query, BatteryDeviceName);
            r.Maker = Text(h, query, BatteryManufactureName);

            // IOCTL_BATTERY_QUERY_STATUS: BATTERY_WAIT_STATUS in, BATTERY_STATUS (16 bytes) back.
            byte[] wait = new byte[20];
            // Tag at offset 0 and the timeout, power-state and capacity fields zero, so the call
            // returns the current status without waiting.
            Array.Copy(tag, wait, 4);
            byte[] state = new byte[16];
            if (NativeMethods.DeviceIoControl(h, IoctlBatteryQueryStatus, wait, 20, state, state.Length, out returned, IntPtr.Zero)
                && returned >= state.Length) {
                Parse.BatteryStatus(state, r, fullCharged);
            }
        }

        // One BATTERY_QUERY_INFORMATION text level, read back as Unicode.
        private static string Text(Microsoft.Win32.SafeHandles.SafeFileHandle h, byte[] query, int level) {
            // The clone keeps the caller's query at level 0 for its later calls; only the low byte
            // of the level at offset 4 is set, which is enough for the small level numbers used
            // here.
            byte[] q = (byte[])query.Clone();
            q[4] = (byte)level;
            byte[] text = new byte[512];
            int returned;
            if (!NativeMethods.DeviceIoControl(h, IoctlBatteryQueryInformation, q, 12, text, text.Length, out returned, IntPtr.Zero)
                || returned < 2) return null;
            // An odd byte count is rounded down to whole UTF-16 units: a 7-byte reply decodes as 6
            // bytes, three characters. A reply under 2 bytes has already given null.
            string s = Encoding.Unicode.GetString(text, 0, returned - (returned % 2)).TrimEnd('\0');
            return Parse.Clean(s);
        }

        // Every present interface of the battery class, found through SetupAPI.
        private static List<string> InterfacePaths() {
            List<string> paths = new List<string>();
            Guid cls = NativeMethods.BatteryClass;
            IntPtr set = NativeMethods.SetupDiGetClassDevsW(ref cls, null, IntPtr.Zero,
                DigcfDeviceInterface | DigcfPresent);
            if (set == IntPtr.Zero || set.ToInt64() == -1) return paths;
            try {
                // At most 32 interfaces; the walk also stops at the first index that fails.
                for (int i = 0; i < 32; i++) {
                    NativeMethods.SpDeviceInterfaceData id = new NativeMethods.SpDeviceInterfaceData();
                    id.cbSize = Marshal.SizeOf(typeof(NativeMethods.SpDeviceInterfaceData));
                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref cls, i, ref id)) break;
                    int need;
                    // This first call has no buffer and only reports the needed size; its failure
                    // is expected.
                    NativeMethods.SetupDiGetDeviceInterfaceDetailW(set, ref id, IntPtr.Zero, 0, out need, IntPtr.Zero);
                    // A reported size outside 7 to 65536 bytes is skipped.
                    if (need <= 6 || need > 65536) continue;
                    IntPtr buffer = Marshal.AllocHGlobal(need);
                    try {
                        // cbSize must be the structure's fixed header size, 8 in a 64-bit process
                        // and 6 in a 32-bit one, not the buffer length, or the detail call is
                        // rejected.
                        Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
                        if (NativeMethods.SetupDiGetDeviceInterfaceDetailW(set, ref id, buffer, need, out need, IntPtr.Zero))
                            paths.Add(Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64() + 4)));
                    } finally {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            } finally {
                NativeMethods.SetupDiDestroyDeviceInfoList(set);
            }
            return paths;
        }

        private static void ReadDrivers(Snapshot s) {
            // Each driver file is checked under System32\drivers; battc.sys gets only a file check
            // and version, with no service entry.
            string drivers = Path.Combine(Environment.SystemDirectory, "drivers");
            s.CmBatt = Driver("CmBatt", Path.Combine(drivers, "CmBatt.sys"));
            s.HidBatt = Driver("HidBatt", Path.Combine(drivers, "hidbatt.sys"));
            s.CompBatt = Driver("Compbatt", Path.Combine(drivers, "compbatt.sys"));
            string battc = Path.Combine(drivers, "battc.sys");
            s.BattcFile = File.Exists(battc);
            s.BattcVersion = FileVersion(battc);

            // Whether each of the three drivers is running, read for all of them in one WMI query.
            List<Dictionary<string, object>> services = Wmi.Query("root\\cimv2",
                "SELECT Name, Started FROM Win32_SystemDriver WHERE Name='CmBatt' OR Name='HidBatt' OR Name='Compbatt'", 6000);
            // A driver with no WMI row keeps Running null; names are matched case-insensitively.
            foreach (Dictionary<string, object> r in services) {
                string name = Wmi.Str(r, "Name") ?? string.Empty;
                bool? running = Wmi.Bool(r, "Started");
                foreach (DriverState d in new[] { s.CmBatt, s.HidBatt, s.CompBatt }) {
                    if (string.Equals(name, d.Name, StringComparison.OrdinalIgnoreCase)) d.Running = running;
                }
            }
        }

        private static DriverState Driver(string name, string file) {
            DriverState d = new DriverState();
            d.Name = name;
            d.FileExists = File.Exists(file);
            d.FileVersion = FileVersion(file);
            try {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name)) {
                    if (k != null) {
                        object start = k.GetValue("Start");
                        // Only a DWORD Start value, which reads back as int, counts as the service
                        // existing; a key without one leaves ServiceExists false.
                        d.ServiceExists = start is int;
                        if (start is int) d.StartType = (int)start;
                    }
                }
            } catch (SecurityException) {
                d.ServiceExists = true;
            } catch (UnauthorizedAccessException) {
                d.ServiceExists = true;
            } catch (IOException) {
                d.ServiceExists = true;
            }
            return d;
        }

        private static string FileVersion(string path) {
            try {
                if (!File.Exists(path)) return null;
                FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path);
                return vi.FileMajorPart + "." + vi.FileMinorPart + "." + vi.FileBuildPart + "." + vi.FilePrivatePart;
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        // The policy that hides the notification area's power icon, for the current user or the
        // machine.
        private static bool IconHidden() {
            // The current user is checked first, then the machine; the first root with
            // HideSCAPower set to DWORD 1 decides, and a root that cannot be read is skipped.
            foreach (Microsoft.Win32.RegistryKey root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine }) {
                try {
                    using (Microsoft.Win32.RegistryKey k = root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer")) {
                        object v = k == null ? null : k.GetValue("HideSCAPower");
                        if (v is int && (int)v == 1) return true;
                    }
                } catch (SecurityException) {
                } catch (UnauthorizedAccessException) {
                } catch (IOException) {
                }
            }
            return false;
        }

        private static byte[] Table(uint provider, uint id) {
            // The first call has no buffer and returns the size; 0 or more than 16 MiB gives null,
            // and so does a second call returning any other length.
            uint len = NativeMethods.GetSystemFirmwareTable(provider, id, null, 0);
            if (len == 0 || len > 16 * 1024 * 1024) return null;
            byte[] buffer = new byte[len];
            if (NativeMethods.GetSystemFirmwareTable(provider, id, buffer, len) != len) return null;
            return buffer;
        }

        private static FirmwareFacts ReadFirmware() {
            FirmwareFacts f = new FirmwareFacts();
            try {
                byte[] dsdt = Table(FirmwareAcpi, Code("DSDT"));
                byte[] ssdt = Table(FirmwareAcpi, Code("SSDT"));
                // TablesRead depends on the DSDT alone; DescribesBattery is true if either table
                // matches, and Parse.TableHasBattery receives null for a table not read.
                f.TablesRead = (dsdt != null);
                f.DescribesBattery = Parse.TableHasBattery(dsdt) || Parse.TableHasBattery(ssdt);
                // Table id 0 asks for the raw SMBIOS data; Parse.Smbios receives null when it
                // could not be read.
                byte[] smbios = Table(FirmwareRsmb, 0);
                f.SmbiosRead = (smbios != null);
                f.Smbios = Parse.Smbios(smbios);
            } catch (EntryPointNotFoundException) {
            }
            return f;
        }

        // The ACPI table signatures as the 32-bit codes GetSystemFirmwareTable asks for.
        private static uint Code(string sig) {
            // Packs four ASCII bytes in machine byte order: on little-endian Windows "DSDT", bytes
            // 44 53 44 54, becomes 0x54445344. The signature must be at least four characters.
            return BitConverter.ToUInt32(Encoding.ASCII.GetBytes(sig), 0);
        }

        // Two logs: the kernel's power events in System, and the battery class's device events in
        // Kernel-PnP/Configuration.
        private static void ReadEvents(Snapshot s) {
            // Both logs feed the same Traces list: System events newest first, then PnP events
            // newest first. LogsRead is true if either log could be read.
            bool any = false;
            any |= ReadLog("System",
                "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=105 or EventID=506 or EventID=507 or EventID=521 or EventID=524)]]",
                delegate(int id, DateTime time, Dictionary<string, string> data) {
                return Parse.PowerEvent(id, time, data);
            }, s.Traces);
            // The ClassGuid is matched in both lower and upper case, since the XPath string
            // comparison is exact.
            any |= ReadLog("Microsoft-Windows-Kernel-PnP/Configuration",
                "*[System[(EventID=400 or EventID=410 or EventID=411 or EventID=420)] and EventData[Data[@Name='ClassGuid']='{72631e54-78a4-11d0-bcf7-00aa00b7b32a}' or Data[@Name='ClassGuid']='{72631E54-78A4-11D0-BCF7-00AA00B7B32A}']]",
                delegate(int id, DateTime time, Dictionary<string, string> data) {
                return Parse.DeviceEvent(id, time, data);
            }, s.Traces);
            s.LogsRead = any;
            s.OldestLog = OldestRecord();
        }

        // Up to MaxEvents records of one channel, newest first, under one XPath.
        private static bool ReadLog(string log, string xpath, Func<int, DateTime, Dictionary<string, string>, TraceEvent> map, List<TraceEvent> into) {
            // An error returns false, but events added before it stay in into.
            try {
                EventLogQuery q = new EventLogQuery(log, PathType.LogName, xpath);
                q.ReverseDirection = true;
                using (EventLogReader reader = new EventLogReader(q)) {
                    // Counts records read, including ones skipped for lacking a time or mapped to
                    // null.
                    for (int i = 0; i < MaxEvents; i++) {
                        using (EventRecord ev = reader.ReadEvent()) {
                            if (ev == null) break;
                            DateTime? at = ev.TimeCreated;
                            if (at == null) continue;
                            // map may return null to drop a record.
                            TraceEvent t = map(ev.Id, at.Value, Parse.EventData(ev.ToXml()));
                            if (t != null) into.Add(t);
                        }
                    }
                }
                return true;
            } catch (EventLogException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (InvalidOperationException) {
                return false;
            }
        }

        private static DateTime? OldestRecord() {
            try {
                // Read forward, so the first record is the oldest the System log still holds; an
                // empty log or a read error gives null.
                EventLogQuery q = new EventLogQuery("System", PathType.LogName, "*");
                using (EventLogReader reader = new EventLogReader(q)) {
                    using (EventRecord first = reader.ReadEvent()) {
                        return first == null ? (DateTime?)null : first.TimeCreated;
                    }
                }
            } catch (EventLogException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } catch (InvalidOperationException) {
                return null;
            }
        }

        // powercfg /batteryreport /xml, written to the temporary folder and read back; the file is
        // removed afterwards, whatever happened.
        private static ReportFacts ReadReport() {
            ReportFacts r = new ReportFacts();
            // Failed is the result of every early return; only a nonzero exit with code 0x10d2
            // turns it into Empty, and a clean run returns Parse.Report's own object.
            r.State = ReportState.Failed;
            // A fresh GUID in the name keeps separate runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), "lanmelio-nobattery-" + Guid.NewGuid().ToString("N") + ".xml");
            try {
                string powercfg = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
                if (!File.Exists(powercfg)) return r;
                ProcessStartInfo psi = new ProcessStartInfo(powercfg, "/batteryreport /xml /output \"" + path + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Both streams are redirected and drained asynchronously from the start, so
                // powercfg cannot block on a full pipe while WaitForExit waits.
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi)) {
                    Task<string> ot = p.StandardOutput.ReadToEndAsync();
                    Task<string> et = p.StandardError.ReadToEndAsync();
                    // After 20 seconds a still-running process is killed; a kill that fails, such
                    // as on a process that has just exited, is ignored.
                    if (!p.WaitForExit(20000)) {
                        try { p.Kill(); } catch (InvalidOperationException) {
                        } catch (Win32Exception) { }
                        return r;
                    }
                    if (p.ExitCode != 0) {
                        // Output gets at most 2 more seconds; a stream not done by then adds an
                        // empty string to the text Parse.ErrorCode searches.
                        Task.WaitAll(new Task[] { ot, et }, 2000);
                        r.ErrorCode = Parse.ErrorCode((ot.IsCompleted ? ot.Result : "") + " " + (et.IsCompleted ? et.Result : ""));
                        if (r.ErrorCode == "0x10d2") r.State = ReportState.Empty;
                        return r;
                    }
                }
                // Exit code 0 without an output file still counts as Failed.
                if (!File.Exists(path)) return r;
                return Parse.Report(XDocument.Load(path));
            } catch (IOException) {
                return r;
            } catch (UnauthorizedAccessException) {
                return r;
            } catch (System.Xml.XmlException) {
                return r;
            } catch (Win32Exception) {
                return r;
            } catch (InvalidOperationException) {
                return r;
            } finally {
                // Runs on every path, including returns inside try, and ignores its own errors.
                try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
