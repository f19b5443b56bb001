/*
 * Builds and compares a keyed profile of the running program, user and machine, where each key
 * maps to an array of string values. The string[] constructor fills the requested keys from
 * Environment, DNS, WMI queries and entry-assembly version data, and any key whose lookup throws
 * is left out. The Includes, KeysMatched and KeysUnmatched methods check another profile's values
 * against this one, comparing versions, dates or plain strings depending on the key. The same
 * dictionary is written out as CSV or C# text, flattened through GetObjectData and SetObjectData,
 * and turned into a derived key whose bytes GuidsFromBytes and GuidsToBytes pack into GUIDs and
 * back.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Net;
using System.Threading;
using System.Management;

namespace Basics
{
    /// <summary>
    /// Class, whose instances store system etc. profile.
    /// </summary>
    public sealed class Profile : ObjectBase, ICloneable, IRecurSerializable
    {

        /// <summary>
        /// Keys gathered by the local constructors. Origin, UserDomainName, MACAddressWithComment,
        /// Expiration, WorkerKey and WorkerFlag are not here, so a local profile gets them only
        /// through the MACAddress request or through Add.
        /// </summary>
        private static readonly string[] KeysKnown_ = new string[] 
        {
            ProgName, ProgVersion, UserName, MachineName, BaseBoard, OSVersion, 
            VolumeSerialNumber, FileSystem, IPAddress, MACAddress, Processor, ProcessorCount, Bios, 
            Machine, MachineModel, MachineDescription, ProcessorDescription, Memory,
            HostKey, ReleaseDate,
        };

        /// <summary>
        /// Filter for ParseCsv and ParseCsvByteArray that accepts every key; both methods also fall
        /// back to it when passed null.
        /// </summary>
        public static readonly Func<string, bool> KeyFilter_Any = (key) => true;
        /// <summary>
        /// Trims the candidate key before looking it up, so " Bios" passes but "bios" does not.
        /// </summary>
        public static readonly Func<string, bool> KeyFilter_Known = (key) => KeysKnown_.IndexOf(key.Trim()) >= 0;

        /// <summary>
        /// Set once in the static constructor: 16 for a Guid and 4 for an Int32.
        /// </summary>
        private static readonly int BytesPerGuid;
        private static readonly int BytesPerInt32;

        /// <summary>
        /// Chooses the serialization layout in GetObjectData: 0 writes the key array straight into
        /// slot "1", and a higher value writes the version into "1" and moves the keys to "1b".
        /// </summary>
        private static int ClassVersion = 0;

        public const string Expiration = "Expiration";
        public const string Origin = "Origin";
        public const string ProgName = "ProgName";
        public const string ProgVersion = "ProgVersion";
        public const string ReleaseDate = "ReleaseDate";
        public const string UserName = "UserName";
        public const string UserDomainName = "UserDomainName";
        public const string MachineName = "MachineName";
        public const string BaseBoard = "BaseBoard";
        public const string OSVersion = "OSVersion";
        /// <summary>
        /// The Win32 property names VolumeSerialNumber, FileSystem and MACAddress are read using
        /// these same constants, so renaming them would change the WMI lookups as well.
        /// </summary>
        public const string VolumeSerialNumber = "VolumeSerialNumber";
        public const string FileSystem = "FileSystem";
        public const string IPAddress = "IPAddress";
        public const string MACAddress = "MACAddress";
        public const string MACAddressWithComment = "MACAddressCommented";
        public const string ProcessorCount = "ProcessorCount";
        public const string Processor = "Processor";
        public const string Bios = "Bios";
        public const string Memory = "Memory";
        public const string Machine = "Machine";
        public const string MachineModel = "MachineModel";
        public const string MachineDescription = "MachineDescription";
        public const string ProcessorDescription = "ProcessorDescription";
        public const string HostKey = "HostKey";
        public const string WorkerKey = "WorkerKey";
        public const string WorkerFlag = "WorkerFlag";

        /// <summary>
        /// Measures the sizes from real values rather than hard-coding them, for use by the GUID
        /// packing routines.
        /// </summary>
        static Profile()
        {
            Guid id = Guid.Empty;

            BytesPerGuid = id.ToByteArray().Length;
            BytesPerInt32 = BitConverter.GetBytes(1).Length;
        }

        /// <summary>
        /// The returned filter captures the given array; only the candidate key is trimmed, so list
        /// entries must already be exact.
        /// </summary>
        public static Func<string, bool> KeyFilter_FromList(params string[] Keys)
        {
            return (key) => Keys.IndexOf(key.Trim()) >= 0;
        }

        public static string[] KeysKnown
        {
            get
            {
                // Hands out a copy so callers cannot change the static list used by
                // KeyFilter_Known and the local constructors.
                return KeysKnown_.Clone() as string[];
            }
        }

        /// <summary>
        /// Returns the union of the keys of all given profiles, in first-seen order and without
        /// duplicates. For example, profiles with keys {A,B} and {B,C} give [A,B,C].
        /// </summary>
        public static string[] Keys(params Profile[] p)
        {
            if (p == null) // Does not distinguish "P = null" and "P = new object[0]"
                return KeysKnown;

            if (p.Length == 0)
                return new string[0];

            // The first profile's keys seed the list, so its order comes first.
            ArrayList ls = new ArrayList(p[0].dic.Keys);

            string[] ss;

            // A linear IndexOf check keeps each key only once; this is quadratic in the key count,
            // which stays small here.
            for (int ip = 1; ip < p.Length; ip++)
            {
                ss = new ArrayList(p[ip].dic.Keys).ToArray(typeof(string)) as string[];

                for (int i = 0; i < ss.Length; i++)
                    if (ls.IndexOf(ss[i]) < 0)
                        ls.Add(ss[i]);
            }

            return ls.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// Lets the constructors choose between an empty key list (none true) and the known list,
        /// because passing null for p reaches the null branch of Keys.
        /// </summary>
        private static string[] Keys(bool none, params Profile[] p)
        {
            if (none)
                return new string[0];

            return Keys(p);
        }

        /// <summary>
        /// Packs bytes into GUIDs as a 4-byte length prefix, then the data, then padding taken from
        /// the start of the data, all split into 16-byte GUIDs. For the 24-byte ToHash output: nRec
        /// = (24 + 4) / 16 + 1 = 2, so 32 bytes are laid out as 4 prefix bytes, 24 data bytes and
        /// then data bytes 0 to 3 as filler.
        /// </summary>
        public static Guid[] GuidsFromBytes(Byte[] bytes)
        {
            Byte[] bytesF = new Byte[BytesPerGuid];
            Byte[] bytesL = BitConverter.GetBytes(bytes.Length);
            // Integer division plus one gives room for the prefix and the data, and rounds up to
            // whole GUIDs.
            int nRec = (bytes.Length + bytesL.Length) / BytesPerGuid + 1;
            Guid[] guids = new Guid[nRec];
            Byte[] bytesC = new Byte[BytesPerGuid * nRec];

            int ib = 0;
            for (int i = 0; i < bytesL.Length; i++) bytesC[ib++] = bytesL[i];
            for (int i = 0; i < bytes.Length; i++) bytesC[ib++] = bytes[i];
            // Filler starts again at bytes[0]; GuidsToBytes ignores it because it reads only the
            // prefixed count.
            for (int i = ib; i < bytesC.Length; i++) bytesC[i] = bytes[i - ib];

            ib = 0;
            // Reads bytesC in 16-byte slices; the reset to 0 only fires after the final byte has
            // been taken.
            for (int ig = 0; ig < guids.Length; ig++)
            {
                for (int i = 0; i < bytesF.Length; i++)
                {
                    bytesF[i] = bytesC[ib++];
                    if (ib >= bytesC.Length) ib = 0;
                }
                guids[ig] = new Guid(bytesF);
            }

            return guids;
        }

        /// <summary>
        /// Reverses GuidsFromBytes: joins the GUID bytes, reads the Int32 prefix as the data
        /// length, and copies that many bytes starting after the prefix. BitConverter uses machine
        /// byte order, so packing and unpacking must run on machines with the same endianness.
        /// </summary>
        public static Byte[] GuidsToBytes(Guid[] guids)
        {
            Byte[] bytesT = new Byte[guids.Length * BytesPerGuid];

            // Copy guids into bytes array
            int iptr = 0;
            for (int i = 0; i < guids.Length; i++)
            {
                Byte[] bytes = guids[i].ToByteArray();
                for (int j = 0; j < bytes.Length; j++)
                    bytesT[iptr++] = bytes[j];
            }

            // Extract the first Int32 (4 Byte), which represents the total number of packed bytes.
            int count = BitConverter.ToInt32(bytesT, 0);
            Byte[] bytesRet = new Byte[count];

            // Copy the packed bytes back into the output array.
            iptr = BytesPerInt32; // Skip the length prefix.
            // For two GUIDs made from 24 bytes, count is 24 and bytes 4 to 27 are returned, so the
            // filler is dropped.
            for (int i = 0; i < bytesRet.Length; i++)
                bytesRet[i] = bytesT[iptr++];

            return bytesRet;
        }

        /// <summary>
        /// Keys whose values are stored in lower case, both by the constructor and by Add, and
        /// whose probe value Includes lowers before comparing.
        /// </summary>
        private static bool ToLower(string key)
        {
            switch (key)
            {
                case Profile.UserName:
                case Profile.ProgName:
                case Profile.MachineName:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keys compared as dotted integer versions by Includes instead of by string equality.
        /// </summary>
        private static bool IntLE(string key)
        {
            switch (key)
            {
                case Profile.ProgVersion:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keys compared as parsed dates by Includes.
        /// </summary>
        private static bool DateLE(string key)
        {
            switch (key)
            {
                case Profile.ReleaseDate:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsVirtual
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed 14-digit form that DateTimeFromString reads back by position.
        /// </summary>
        public static string DateTimeToString(DateTime dt)
        {
            return dt.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Reads year from characters 0 to 3, then month, day, hour, minute and second from two
        /// characters each; a shorter string makes Substring throw.
        /// </summary>
        public static DateTime DateTimeFromString(string str)
        {
            return new DateTime(Int32.Parse(str.Substring(0, 4)),
                                Int32.Parse(str.Substring(4, 2)),
                                Int32.Parse(str.Substring(6, 2)),
                                Int32.Parse(str.Substring(8, 2)),
                                Int32.Parse(str.Substring(10, 2)),
                                Int32.Parse(str.Substring(12, 2)));
        }

        /// <summary>
        /// Zero-pads each part, so month 3 and day 7 come out as "03" and "07". The ReleaseDate
        /// values built in the constructor use this form.
        /// </summary>
        public static string DateTime_ToDateString(DateTime dt)
        {
            return dt.Year.ToString("0000") + "/" + dt.Month.ToString("00") + "/" + dt.Day.ToString("00");
        }

        /// <summary>
        /// Creates a profile with no entries and a fresh Id.
        /// </summary>
        public Profile()
            : this(false)
        {

        }

        public Profile(Guid Id)
            : this(false, Id)
        { 

        }

        /// <summary>
        /// local true collects every key in KeysKnown from this machine; false yields an empty
        /// profile.
        /// </summary>
        public Profile(bool local)
            : this(Keys(!local, null))
        {
        }

        /// <summary>
        /// Id_ is set by its field initializer during the chained constructor, so this assignment
        /// replaces that new Guid with the caller's.
        /// </summary>
        public Profile(bool local, Guid Id)
            : this(Keys(!local, null))
        {
            Id_ = Id;
        }

        /// <summary>
        /// Key-to-values store behind every lookup, comparison and export; each value array may
        /// hold several entries, such as one per processor or network adapter.
        /// </summary>
        private Dictionary<string, string[]> dic = new Dictionary<string, string[]>();
        /// <summary>
        /// Identity that the copy constructor and serialization carry along but that the matching
        /// methods never compare.
        /// </summary>
        private Guid Id_ = Guid.NewGuid();


        
        /// <summary>
        /// Fills only the requested keys, checking each once, so a duplicate in keys has no effect.
        /// Most hardware lookups are wrapped in try/catch, so a failing source simply leaves its
        /// key absent instead of stopping construction.
        /// </summary>
        public Profile(params string[] keys)
        {
            // A null or empty keys array leaves the profile empty.
            if (keys.LengthSafe() > 0)
            {
                ArrayList index = new ArrayList(keys);

                if (index.IndexOf(Origin) >= 0)
                    dic.Add(Origin, new string[] { base.Origin });

                // Takes the file name of the first command-line argument, lowercased and without
                // its extension.
                if (index.IndexOf(ProgName) >= 0)
                    dic.Add(ProgName, new string[] { Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0].ToLower()) });

                // Stores only Major.Minor, for example "3.2"; Includes then compares these parts
                // numerically.
                if (index.IndexOf(ProgVersion) >= 0)
                {
                    System.Version v = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                    dic.Add(ProgVersion, new string[] { v.Major.ToString() + "." + v.Minor.ToString() });
                }

                if (index.IndexOf(UserName) >= 0)
                    dic.Add(UserName, new string[] { Environment.UserName.ToLower() });

                if (index.IndexOf(UserDomainName) >= 0)
                    dic.Add(UserDomainName, new string[] { Environment.UserDomainName });

                // Stored lowercased to agree with the ToLower rule that Add and Includes apply.
                if (index.IndexOf(MachineName) >= 0)
                {
                    try
                    {
                        dic.Add(MachineName, new string[] { Environment.MachineName.ToLower() });
                    }
                    catch
                    {
                    }
                }

                if (index.IndexOf(OSVersion) >= 0)
                {
                    try
                    {
                        dic.Add(OSVersion, new string[] { Environment.OSVersion.Platform.ToString() + " " + Environment.OSVersion.Version.ToString() });
                    }
                    catch
                    {
                    }
                }

                // Stores every address that DNS resolves for the local host name, in the order DNS
                // returns them.
                if (index.IndexOf(IPAddress) >= 0)
                {
                    try
                    {
                        System.Net.IPAddress[] ips = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                        string[] strIPs = new string[ips.Length];
                        for (int i = 0; i < ips.Length; i++)
                            strIPs[i] = ips[i].ToString();
                        dic.Add(IPAddress, strIPs);
                    }
                    catch
                    {
                    }
                }

                if (index.IndexOf(ProcessorCount) >= 0)
                {
                    try
                    {
                        dic.Add(ProcessorCount, new string[] { Environment.ProcessorCount.ToString() });
                    }
                    catch
                    {
                    }
                }

                // Adds one entry per Win32_Processor instance, built from its id, L2 cache size,
                // the logical processor count and the socket name with spaces removed.
                if (index.IndexOf(Processor) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_Processor"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data
                        foreach (ManagementObject info in infoCol)
                        {
                            // A missing SocketDesignation makes ToString throw, which drops the
                            // whole Processor key.
                            ptr.Add("id:" + info["ProcessorId"] + "-L2:" + info["L2CacheSize"] + "-cpu:" + Environment.ProcessorCount + "-" + info["SocketDesignation"].ToString().Replace(" ", ""));
                        }
                        dic.Add(Processor, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch
                    {
                    }
                }

                // One entry per Win32_BIOS instance, from serial number and version, with spaces
                // removed.
                if (index.IndexOf(Bios) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_bios"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data
                        foreach (ManagementObject info in infoCol)
                        {
                            ptr.Add(("id:" + info["SerialNumber"] + "-" + info["version"]).ToString().Replace(" ", ""));
                        }
                        dic.Add(Bios, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch
                    {
                    }
                }

                // One entry per memory module, giving capacity, width and speed.
                if (index.IndexOf(Memory) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_PhysicalMemory"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data
                        foreach (ManagementObject info in infoCol)
                        {
                            ptr.Add("size:" + info["Capacity"] + "-width:" + info["TotalWidth"] + "-speed:" + info["Speed"]);
                        }
                        dic.Add(Memory, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch
                    {
                    }
                }

                // Manufacturer, model and logical/physical processor counts, with spaces removed.
                if (index.IndexOf(MachineModel) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_ComputerSystem"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data
                        foreach (ManagementObject info in infoCol)
                        {
                            ptr.Add((info["manufacturer"] + "-model:" + info["Model"] + "-cpu:" + info["NumberOfLogicalProcessors"] + "/" + info["NumberOfProcessors"]).Replace(" ", ""));
                        }
                        dic.Add(MachineModel, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch
                    {
                    }
                }

                // Uses the product UUID with a trailing dash; the Machine key below reads the same
                // WMI class but also adds the vendor.
                if (index.IndexOf(MachineDescription) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_ComputerSystemProduct"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data

                        foreach (ManagementObject info in infoCol)
                        {
                            ptr.Add((info["UUID"] + "-").Replace(" ", ""));
                        }

                        dic.Add(MachineDescription, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch (Exception ex)
                    {
                        string str = ex.Message;
                    }
                }

                // A fuller processor description than the Processor key, adding manufacturer, core
                // count, version and socket.
                if (index.IndexOf(ProcessorDescription) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_Processor"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data

                        foreach (ManagementObject info in infoCol)
                        {
                            ptr.Add((info["manufacturer"] + "-id:" + info["ProcessorId"] + "-l2:" + info["L2CacheSize"]
                                + "-cores:" + info["NumberOfCores"] + "-version:" + info["Version"]
                                + "-socket:" + info["SocketDesignation"] + "-cpu:" + info["NumberOfLogicalProcessors"]).Replace(" ", ""));
                        }

                        dic.Add(ProcessorDescription, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch
                    {
                    }
                }

                // Removes slashes as well as spaces from the board description.
                if (index.IndexOf(BaseBoard) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_BaseBoard"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data
                        foreach (ManagementObject info in infoCol)
                        {
                            ptr.Add(("name:" + info["Name"] + "-model:" + info["Model"] + "-id:" + info["SerialNumber"] + "-" + info["Manufacturer"])
                                .Replace(" ", "").Replace("/", ""));
                        }
                        dic.Add(BaseBoard, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch
                    {
                    }
                }

                // Product UUID and vendor name from Win32_ComputerSystemProduct.
                if (index.IndexOf(Machine) >= 0)
                {
                    try
                    {
                        ArrayList ptr = new ArrayList();
                        ManagementClass mgmt = new ManagementClass("Win32_ComputerSystemProduct"); //make class
                        ManagementObjectCollection infoCol = mgmt.GetInstances(); //copy WMI data
                        foreach (ManagementObject info in infoCol)
                        {
                            ptr.Add(("id:" + info["UUID"] + "-" + info["Vendor"].ToString().Replace(" ", "")));
                        }
                        dic.Add(Machine, ptr.ToArray(typeof(string)) as string[]);
                    }
                    catch
                    {
                    }
                }
                //---------------------END win 32---------------------

                // Get drive list...........
                if ((index.IndexOf(VolumeSerialNumber) >= 0) || (index.IndexOf(FileSystem) >= 0))
                {
                    // Only the logical disk whose DeviceID is exactly "C:" is read, and the loop
                    // stops at it; if there is no such disk, neither key is added.
                    try
                    {
                        Environment.GetLogicalDrives();
                        string myDrive = @"C:";

                        ManagementClass mc = new ManagementClass("Win32_LogicalDisk");
                        ManagementObjectCollection moc = mc.GetInstances();

                        foreach (ManagementObject mo in moc)
                        {
                            if (string.Compare(myDrive, mo["DeviceID"].ToString()) == 0)
                            {
                                if (index.IndexOf(VolumeSerialNumber) >= 0)
                                    try
                                    {
                                        // The value is read by the same name as the key; a
                                        // non-string value becomes null through the as cast.
                                        dic.Add(VolumeSerialNumber, new string[] { mo[VolumeSerialNumber] as string });
                                    }
                                    catch { }

                                if (index.IndexOf(FileSystem) >= 0)
                                    try
                                    {
                                        dic.Add(FileSystem, new string[] { mo[FileSystem] as string });
                                    }
                                    catch { }

                                break;
                            }
                        }
                    }
                    catch { }
                }

                //---------------------MAC Address---------------------
                if ((index.IndexOf(MACAddress) >= 0) || (index.IndexOf(MACAddressWithComment) >= 0))
                {
                    // Requesting either MAC key collects both lists from the same pass over the
                    // adapters.
                    try
                    {
                        ManagementClass mc = new ManagementClass("Win32_NetworkAdapter");
                        ManagementObjectCollection moc = mc.GetInstances();

                        ArrayList macs = new ArrayList();
                        ArrayList inf = new ArrayList();
                        object buff;
                        foreach (ManagementObject mo in moc)
                        {
                            try
                            {
                                // Adapters without a MAC address are skipped, and an address
                                // already seen is not added again, so both lists stay aligned one
                                // entry per distinct address.
                                buff = mo[MACAddress];
                                if (buff != null)
                                    if (macs.IndexOf(buff) < 0)
                                    {
                                        macs.Add(buff);
                                        // Adds the adapter type and service name as readable text
                                        // after the address; matching uses only the plain
                                        // MACAddress list.
                                        inf.Add((buff as string) + " // type: " + mo["AdapterType"] + ";  service: " + mo["ServiceName"]);
                                    }
                            }
                            catch { }
                        }
                        // Both keys are added even when no adapter reports an address, which gives
                        // empty arrays.
                        dic.Add(MACAddress, macs.ToArray(typeof(string)) as string[]);
                        dic.Add(MACAddressWithComment, inf.ToArray(typeof(string)) as string[]);
                    }
                    catch { }
                }

                if (index.IndexOf(HostKey) >= 0)
                {
                    try
                    {
                        // Stores a single string produced by the DigitalSignature helpers from
                        // BaseLicenseGrant_HostKey.HostKey; any exception leaves the key out.
                        dic.Add(Profile.HostKey, new string[] { DigitalSignature.ToPrivateBytePattern(DigitalSignature.ToPublicKey(BaseLicenseGrant_HostKey.HostKey)) });
                    }
                    catch
                    {
                    }
                }

                if (index.IndexOf(Profile.ReleaseDate) >= 0)
                {
                    // New release date = BlankTime + Build[day] + 2 x Revision[sec]

                    System.Version v = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                    
                    DateTime BlankTime = new DateTime(2000, 1, 1), dt;
                    // For example, Build 100 adds 100 days and Revision 300 adds 600 seconds; only
                    // the date part is kept.
                    BlankTime = BlankTime.AddDays(v.Build);
                    dt = BlankTime.AddSeconds(v.Revision * 2);
                    dic.Add(Profile.ReleaseDate, new string[] { Profile.DateTime_ToDateString(dt) });
                }
            }
        }

        /// <summary>
        /// Copies base state, entries and Id, so the copy and the source compare and serialize the
        /// same way.
        /// </summary>
        public Profile(Profile From)
            : base(From)
        {
            // The dictionary is new, but its value arrays are shared with From. Add replaces an
            // entry's array instead of writing into it, so appending in one profile does not show
            // up in the other.
            dic = new Dictionary<string, string[]>(From.dic);
            Id_ = From.Id_;
        }

        /// <summary>
        /// Flattens the dictionary into parallel arrays under prefix-numbered slots. For {A:[x,y],
        /// B:[z]}, the keys are [A,B], slot "2" holds [2,1] and slot "3" holds [x,y,z].
        /// SetObjectData rebuilds the entries by walking the counts.
        /// </summary>
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext StreamingContext)
        {
            prefix += "_";

            // A Dictionary enumerates Keys and Values in matching order, which keeps these arrays
            // aligned with KeysAvailable.
            string[][] sii = new ArrayList(dic.Values).ToArray<string[]>();
            int[] ii = sii.Convert(sax => sax.Length);
            string[] ss = sii.Collect(sax => sax);

            info.AddValue(prefix + "0", base.Origin);

            // The ClassVersion value chooses the layout; SetObjectData tells the two apart by
            // whether slot "1" holds an int[].
            if (ClassVersion < 1)
                info.AddValue(prefix + "1", KeysAvailable);
            else
            {
                info.AddValue(prefix + "1", new int[] { ClassVersion });
                info.AddValue(prefix + "1b", KeysAvailable);
            }

            info.AddValue(prefix + "2", ii);
            info.AddValue(prefix + "3", ss);

            // The Id is saved as its string form and parsed back with new Guid(string).
            info.AddValue(prefix + "4", Id_.ToString());
        }

        /// <summary>
        /// Replaces all entries with those read from info, written under the same prefix by
        /// GetObjectData.
        /// </summary>
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext StreamingContext)
        {
            prefix += "_";

            dic = new Dictionary<string, string[]>();
            base.Origin = info.GetString(prefix + "0");

            int cv = 0;
            string[] keys = null;

            // An int[] here means the versioned layout, with the keys in "1b"; otherwise slot "1"
            // is the key array itself.
            object bj = info.GetValue(prefix + "1", typeof(object));
            if (bj is int[])
            {
                cv = (bj as int[])[0];
                keys = info.GetValue(prefix + "1b", typeof(string[])) as string[];
            }
            else
            {
                keys = bj as string[];
            }

            int[] ii = info.GetValue(prefix + "2", typeof(int[])) as int[];
            string[] vals = info.GetValue(prefix + "3", typeof(string[])) as string[];

            // Loading proceeds only when there is one count per key and the value count agrees
            // with the counts; otherwise ExceptionRequest is called and no entries are added.
            if (keys.Length != ii.Length)
                ExceptionRequest("Profile.SetObjectData: Array size mismatch, keys.Length = " + keys.Length + ", vals.Length = " + ii.Length + ".");
            else
                if (vals.Length != ii.Count(ix => ix))
                    ExceptionRequest("Profile.SetObjectData: Array size mismatch, keys.Length = " + keys.Length + ", vals.Length = " + ii.Length + ".");
                else
                {
                    string[] sax;

                    int k = 0;
                    // k walks vals across all keys, so each key takes the next ii[j] values.
                    for (int j = 0; j < keys.Length; j++)
                    {
                        sax = new string[ii[j]];
                        for (int i = 0; i < ii[j]; i++)
                            sax[i] = vals[k++];

                        dic.Add(keys[j], sax);
                    }
                }

            Id_ = new Guid(info.GetString(prefix + "4"));
        }


        /// <summary>
        /// Returns the stored array itself, or null when the key is absent.
        /// </summary>
        public string[] this[string Key]
        {
            get
            {
                string[] vs = null; dic.TryGetValue(Key, out vs); return vs;
            }
        }

        /// <summary>
        /// Returns a fresh array of the current keys; GetObjectData stores it as the key list.
        /// </summary>
        public string[] KeysAvailable
        {
            get
            {
                return new ArrayList(dic.Keys).ToArray(typeof(string)) as string[];
            }
        }

        #region Match
        /// <summary>
        /// Tells whether val is acceptable for key in this profile. Version keys accept val when it
        /// is at least the stored version, date keys accept val when it is on or after the stored
        /// date, and other keys need a case-insensitive match with any stored value. A missing key
        /// or a null array gives false.
        /// </summary>
        public bool Includes(string key, string val)
        {
            string[] buff = null;
            if (!dic.TryGetValue(key, out buff))
                return false;

            if (buff == null)
                return false;

            // The version and date rules apply only when exactly one value is stored; with several
            // values the plain string match is used instead.
            if (IntLE(key) && (buff.Length == 1))
            {
                string[] ssNew = val.Split('.');
                string[] ssOld = buff[0].Split('.');

                int inew, iold;
                int num = Math.Min(ssNew.Length, ssOld.Length);

                if (num < 1)
                    return false;

                // Compares part by part over the shorter length. Probing "2.5" against a stored
                // "2.3" gives 5 > 3, so true; "1.9" against "2.0" gives 1 < 2, so false.
                for (int i = 0; i < num; i++)
                {
                    if (!Int32.TryParse(ssNew[i], out inew))
                        return false;

                    if (!Int32.TryParse(ssOld[i], out iold))
                        return false;

                    if (inew > iold) return true;
                    if (inew < iold) return false;
                }

                // Equal common parts count as a match, so "2" is accepted for a stored "2.3".
                return true;
            }
            else 
                if (DateLE(key) && (buff.Length == 1))
                {
                    // Parses with English culture, so date strings are read the same way whatever
                    // the machine's culture. The current thread keeps this culture after the call
                    // returns.
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("EN");
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("EN");

                    DateTime dtNew, dtOld;

                    if (!DateTime.TryParse(val, out dtNew))
                        return false;

                    if (!DateTime.TryParse(buff[0], out dtOld))
                        return false;

                    // A probe date equal to the stored date is accepted.
                    return (dtNew >= dtOld);

                }
            else
            {
                // The comparison below ignores case anyway.
                if (ToLower(key))
                    val = val.ToLower();

                for (int i = 0; i < buff.Length; i++)
                {
                    if (String.Equals(buff[i], val, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
        }

        public bool Includes(object o)
        {
            return Includes(o as Profile);
        }

        /// <summary>
        /// True when every value of every key in p, apart from Expiration and WorkerKey, passes
        /// Includes(key, value) on this profile. A p with no other keys gives true, and a key of p
        /// that this profile lacks gives false.
        /// </summary>
        public bool Includes(Profile p)
        {
            if (p == null)
                return false;

            // Remove "Expiration" and "WorkerKey"
            string[] keysP = new List<string>(p.dic.Keys).ToArray().Remove("Expiration").Remove("WorkerKey");
            string[] val;

            // A key whose array is empty adds no checks, so it passes here.
            for (int i = 0; i < keysP.Length; i++)
            {
                if (!p.dic.TryGetValue(keysP[i], out val))
                    return false;

                // All values must pass, unlike KeysMatched, which needs only one.
                for (int j = 0; j < val.Length; j++)
                {
                    if (!Includes(keysP[i], val[j]))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Keys in the given parameter (p) that mismatch with this.
        /// Note that KeysAvailable - KeysUnmatched != KeysMatch (Wrong this way)
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public string[] KeysUnmatched(Profile p)
        {
            // Collects p's keys, where a key counts as unmatched when none of its values passes
            // Includes. A key with an empty value array is therefore unmatched.
            string[] keys = p == null ? new string[0] : new List<string>(p.dic.Keys).ToArray();

            if (p == null)
                return keys;

            List<string> lss = new List<string>();

            string[] val;
            bool ib;

            for (int i = 0; i < keys.Length; i++)
            {
                if (p.dic.TryGetValue(keys[i], out val))
                {
                    ib = false;
                    for (int j = 0; j < val.Length; j++)
                    {
                        if (Includes(keys[i], val[j]))
                        {
                            ib = true;
                            break;
                        }
                    }

                    // A key with at least one passing value is left out, even if its other values
                    // fail.
                    if (!ib)
                        lss.Add(keys[i]);
                }
            }

            return lss.ToArray();
        }

        /// <summary>
        /// Lists p's keys with at least one value passing Includes on this profile; together with
        /// KeysUnmatched it splits p's keys into two parts that do not overlap. A null p gives an
        /// empty array.
        /// </summary>
        public string[] KeysMatched(Profile p)
        {
            string[] keys = p == null ? new string[0] : new List<string>(p.dic.Keys).ToArray();

            if (p == null)
                return new string[0];

            List<string> lss = new List<string>();

            string[] val;
            bool ib;

            for (int i = 0; i < keys.Length; i++)
            {
                if (p.dic.TryGetValue(keys[i], out val))
                {
                    ib = false;
                    for (int j = 0; j < val.Length; j++)
                    {
                        if (Includes(keys[i], val[j]))
                        {
                            ib = true;
                            break;
                        }
                    }

                    if (ib)
                        lss.Add(keys[i]);
                }
            }

            return lss.ToArray();
        }
        #endregion

        /// <summary>
        /// Appends values to a key, or creates the key, keeping any duplicates. For ToLower keys
        /// the given array is lowercased in place, so the caller's array is changed too.
        /// </summary>
        public void Add(string key, params string[] val)
        {
            string[] v;

            if (ToLower(key))
            {
                for (int i = 0; i < val.Length; i++)
                    val[i] = val[i].ToLower();
            }

            // Builds a new array holding the old values followed by the new ones and puts it in
            // place of the old entry.
            if (dic.TryGetValue(key, out v))
            {
                ArrayList l = new ArrayList(v);
                l.AddRange(val);
                dic.Remove(key);
                dic.Add(key, l.ToArray(typeof(string)) as string[]);
            }
            else
                dic.Add(key, val);
        }

        public void Remove(string key)
        {
            if (dic.ContainsKey(key))
                dic.Remove(key);
        }

        public void Clear()
        {
            dic.Clear();
        }

        public Guid Id
        {
            get
            {
                return Id_;
            }
        }

        /// <summary>
        /// Reads lines of the form key TAB value, as written by ToCsv, adding each value whose key
        /// passes the filter; keys that repeat across lines pile their values up through Add.
        /// </summary>
        public void ParseCsv(string Csv, Func<string, bool> KeyFilter)
        {
            if (KeyFilter == null) 
                KeyFilter = KeyFilter_Any;

            // Empty lines are dropped; lines must be separated by this platform's
            // Environment.NewLine.
            string[] ssR = Csv.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            string[] ss;

            for (int i = 0; i < ssR.Length; i++)
            {
                // Empty fields are removed, so "key TAB TAB value" still gives two parts.
                ss = ssR[i].Split(new string[] {"\t"}, StringSplitOptions.RemoveEmptyEntries);
                
                // Lines with one part, or with three or more (such as a value that contains a
                // tab), are skipped.
                if (ss.Length == 2)
                {
                    if (KeyFilter(ss[0]))
                        Add(ss[0], new string[] { ss[1] });
                }
            }
        }

        /// <summary>
        /// Like ParseCsv, but each value is a dash-separated list of decimal bytes decoded as
        /// UTF-8. For example, "104-105" becomes "hi". Pairs with ToCsvByteArray.
        /// </summary>
        public void ParseCsvByteArray(string Csv, Func<string, bool> KeyFilter)
        {
            if (KeyFilter == null) 
                KeyFilter = KeyFilter_Any;

            UTF8Encoding uni = new UTF8Encoding();
            string[] ssR = Csv.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            string[] ss;
            string str;

            for (int i = 0; i < ssR.Length; i++)
            {
                ss = ssR[i].Split(new string[] {"\t"}, StringSplitOptions.RemoveEmptyEntries);
                
                if (ss.Length == 2)
                {
                    if (KeyFilter(ss[0]))
                    {
                        // Byte.Parse throws on any part that is not a number from 0 to 255, which
                        // stops the whole parse.
                        str = uni.GetString(ss[1].Split('-').Convert(sx => Byte.Parse(sx)));
                        Add(ss[0], new string[] { str });
                    }
                }
            }
        }

        /// <summary>
        /// Writes one line per value, as Prefix + key + Hyphen + value + Suffix, so a key with
        /// three values gives three lines.
        /// </summary>
        public string ToString(string Prefix, string Hyphen, string Suffix)
        {
            string str = string.Empty;

            string[] keys = new ArrayList(dic.Keys).ToArray(typeof(string)) as string[];
            string[][] vals = new ArrayList(dic.Values).ToArray(typeof(string[])) as string[][];

            for (int i = 0; i < keys.Length; i++)
            {
                for (int j = 0; j < vals[i].Length; j++)
                    str += Prefix + keys[i] + Hyphen + vals[i][j] + Suffix + Environment.NewLine;
            }

            return str;
        }

        /// <summary>
        /// Appends ".key :" and each value after two spaces to the base text; ToHash uses this text
        /// as its password input.
        /// </summary>
        public override string ToString()
        {
            string str = base.ToString();

            string[] keys = new ArrayList(dic.Keys).ToArray(typeof(string)) as string[];
            string[][] vals = new ArrayList(dic.Values).ToArray(typeof(string[])) as string[][];

            for (int i = 0; i < keys.Length; i++)
            {
                str += "." + keys[i] + " : ";
                for (int j = 0; j < vals[i].Length; j++)
                    str += "  " + vals[i][j];
            }

            return str;
        }

        /// <summary>
        /// Writes the layout read by ParseCsv; a value that contains a tab or a line break will not
        /// read back as the same entry.
        /// </summary>
        public string ToCsv()
        {
            return ToString("", "\t", "");
        }

        /// <summary>
        /// Writes one C# call per value, such as p.Add("Key", @"value");, for building the same
        /// profile in code.
        /// </summary>
        public string ToCode()
        {
            return ToString("p.Add(\"", "\", @\"", "\");");
        }

        /// <summary>
        /// Derives a 24-byte TripleDES key from this profile's ToString text, with a 16-byte salt
        /// taken from the current user name and an 8-byte IV cut from that salt. The result changes
        /// whenever the base text, any entry, or the user name changes.
        /// </summary>
        public Byte[] ToHash()
        {
            string s = Environment.UserName;
            // Pads the name up to at least 16 characters. For "abc": after lower case it is
            // "abcabc" (6), after upper case "abcabcABCABC" (12), and after doubling it is 24
            // characters, so the padRight step is not needed.
            if (s.Length < 16) s += s.ToLower();
            if (s.Length < 16) s += s.ToUpper();
            if (s.Length < 16) s += s;
            if (s.Length < 16) s = s.PadRight(16, '|');

            // Each salt byte is a picked character cast to Byte, which keeps only the low 8 bits.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(ToString(), new Byte[] 
            { (Byte)s[11], (Byte)s[1], (Byte)s[12], (Byte)s[0], (Byte)s[2], (Byte)s[14], (Byte)s[7], (Byte)s[15],
                (Byte)s[5], (Byte)s[10], (Byte)s[6], (Byte)s[3], (Byte)s[8], (Byte)s[4], (Byte)s[9], (Byte)s[13] });
            // Asks for 192 bits, which gives the 24 bytes that ToHashGuid packs into two GUIDs.
            return pdb.CryptDeriveKey("TripleDES", "SHA1", 192, new Byte[] { pdb.Salt[11], pdb.Salt[2], pdb.Salt[14], pdb.Salt[7], 
                pdb.Salt[13], pdb.Salt[5], pdb.Salt[10], pdb.Salt[6] });
        }

        /// <summary>
        /// Packs the 24-byte hash into two GUIDs; GuidsToBytes turns them back into the same 24
        /// bytes.
        /// </summary>
        public Guid[] ToHashGuid()
        {
            Byte[] bytes = ToHash();
            return GuidsFromBytes(bytes);
        }

        /// <summary>
        /// Same line layout as ToString(Prefix, Hyphen, Suffix), but each value is written as its
        /// UTF-8 bytes in decimal joined by '-', which keeps tabs and line breaks inside values
        /// from breaking the layout.
        /// </summary>
        public string ToByteArray(string Prefix, string Hyphen, string Suffix)
        {
            UTF8Encoding uni = new UTF8Encoding();
            string str = string.Empty;

            string[] keys = new ArrayList(dic.Keys).ToArray(typeof(string)) as string[];
            string[][] vals = new ArrayList(dic.Values).ToArray(typeof(string[])) as string[][];

            for (int i = 0; i < keys.Length; i++)
            {
                // Builds the string by repeated concatenation, which grows quadratically with the
                // number of values.
                for (int j = 0; j < vals[i].Length; j++)
                    str += Prefix + keys[i] + Hyphen + uni.GetBytes(vals[i][j]).Convert(bx=>bx.ToString()).Concat('-') + Suffix + Environment.NewLine;
            }

            return str;
        }

        /// <summary>
        /// Tab-separated byte form read back by ParseCsvByteArray.
        /// </summary>
        public string ToCsvByteArray()
        {
            return ToByteArray("", "\t", "");
        }

        /// <summary>
        /// Uses the copy constructor, so the clone keeps the Id and shares the value arrays.
        /// </summary>
        public object Clone()
        {
            return new Profile(this);
        }
    }
}
