namespace Basics {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting;
    using System.Security.Cryptography;
    using System.Security.Permissions;
    using System.Linq;
    using System.Security.Principal;
    using System.Text;

    using Microsoft.Win32;

    /// <summary>
    /// A license provider implementation for controling instantiation of a user
    /// control and for detection of design mode. 
    /// Refer to the Technical Overview for details of license file generation.
    /// </summary>
    public sealed class BaseLicenseProvider : LicenseProvider {

        public const string EnvironmentVariable = "BaseLicenseLocation";

        public const string LicFileName = "BaseLicenseGrant";

        public const string LicLogFileName = "BaseLicenseGrant.Log";

        public static string LicOwnerDescription = string.Empty;

        #region private static methods used in static constructor

        /// <summary>
        /// The salt comes from the public key of the executing assembly, so the same input yields a
        /// different Guid under another signing key. Keys shorter than 14 bytes give Guid.Empty,
        /// because index 14 is read below.
        /// </summary>
        public static Guid ToHash(string s) {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(s, Assembly.GetExecutingAssembly().GetName().GetPublicKey());
            if (pdb.Salt.LengthSafe() < 14)
                return Guid.Empty;
            byte[] kb = pdb.CryptDeriveKey("TripleDES", "SHA1", 24 * 8, new byte[] { 
                pdb.Salt[11], pdb.Salt[2], 
                pdb.Salt[14], pdb.Salt[7],
                pdb.Salt[13], pdb.Salt[5],
                pdb.Salt[10], pdb.Salt[6]
            });
            byte[] b;
            b = Guid.Empty.ToByteArray();
            // A Guid is 16 bytes, so only the first 16 of the 24 derived key bytes are used.
            for (int i = 0; i < b.Length; i++)
                b[i] = kb[i];
            return new Guid(b);
        }

        private static bool IsWinHash(string s) {
            if ((Environment.OSVersion.Platform == PlatformID.Win32NT) || (Environment.OSVersion.Platform == PlatformID.Win32Windows)) {
                var pal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (pal.IsInRole(WindowsBuiltInRole.Administrator)) { }
            }

            // The parameter is overwritten: the state file always sits beside the entry assembly,
            // with its extension changed to "lic".
            s = Path.ChangeExtension(new Uri(Assembly.GetEntryAssembly().CodeBase).AbsoluteOrFilePath(), "lic");
            // The date is packed as a decimal number so that it sorts in calendar order; for
            // example, 2 March 2024 gives 2024*10000 + 3*100 + 2 = 20240302.
            long tn = DateTime.Now.Year * 10000L + DateTime.Now.Month * 100L + DateTime.Now.Day;
            // long.MaxValue means no date has been read. Without a file, the check below then
            // stores today's value and returns true.
            long tt = long.MaxValue;
            if (File.Exists(s)) {
                RecurSerializable.DeserializeFlatFromFile(s, (prefix, info, context) => { tt = info.GetInt64(prefix); }, Guid.Empty);
                // A stored date later than today makes the check fail. Writing long.MaxValue then
                // makes every later run fail too, because no date is larger.
                if (tt > tn) {
                    RecurSerializable.SerializeFlatToFile(s, (prefix, info, context) => { info.AddValue(prefix, long.MaxValue); }, Guid.Empty);
                    return false;
                }
            }
            // A readable earlier date is moved forward to today. Write errors are swallowed, so a
            // read-only location does not fail the check.
            if (tt < tn) {
                try {
                    RecurSerializable.SerializeFlatToFile(s, (prefix, info, context) => { info.AddValue(prefix, tn); }, Guid.Empty);
                } catch { 
                }
            }
            return true;
        }

        /// <summary>
        /// This registry variant keeps the date as long.MaxValue minus the packed date, under a
        /// value named by hashing the machine name and entry assembly. A stored long.MaxValue is
        /// the permanent failure mark.
        /// </summary>
        private static bool IsWinHash_(string sk) {
            RegistryKey rk = Registry.ClassesRoot;
            string[] ark = rk.GetSubKeyNames();
            for (int i = 0; i < ark.Length; i++) {
                if (sk == ark[i]) {
                    rk = rk.OpenSubKey(sk, true);
                    string arv;
                    arv = ToHash(Environment.MachineName + Assembly.GetEntryAssembly().FullName).ToString();
                    string[] av = rk.GetValueNames();
                    long y = DateTime.Now.Year * 10000L + DateTime.Now.Month * 100L + DateTime.Now.Day;
                    long x = long.MaxValue;
                    for (int j = 0; j < av.Length; j++) {
                        if (arv == av[j]) {
                            // If the stored value does not parse, x stays long.MaxValue and the
                            // comparison below takes the failing branch.
                            if (long.TryParse(rk.GetValue(arv) as string, out x)) {
                                if (x == long.MaxValue)
                                    return false;
                                x = long.MaxValue - x;
                            }
                            // The check passes while the stored date is not later than today; each
                            // pass stores today's date in complemented form.
                            if (x <= y) {
                                rk.SetValue(arv, long.MaxValue - y);
                                return true;
                            } else {
                                rk.SetValue(arv, long.MaxValue.ToString());
                                return false;
                            }
                        }
                    }
                    if (y != x)
                        rk.SetValue(arv, long.MaxValue - y);
                    return true;
                }
            }
            // When the subkey does not exist it is created and the check passes, so the first run
            // always succeeds.
            rk.CreateSubKey(sk);
            return true;
        }

        /// <summary>
        /// Compares two byte arrays.
        /// </summary>
        /// <param name="b1">First array.</param>
        /// <param name="b2">Second array.</param>
        /// <returns>If comparable, 1, 0 or -1 according to the first differing byte; otherwise -2 (null array) or -3 (different lengths).</returns>
        private static int Compare(byte[] b1, byte[] b2) {
            if ((b1 == null) || (b2 == null))
                return -2;
            if (b1.Length != b2.Length)
                return -3;
            for (int i = 0; i < b1.Length; i++) {
                if (b1[i] > b2[i])
                    return 1;
                if (b1[i] < b2[i])
                    return -1;
            }
            return 0;
        }

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] out bool pfWasVerified);

        /// <summary>
        /// Loads a license assembly and creates an instance of the license object.
        /// </summary>
        /// <param name="LicFileName">Name of file holding the license assembly.</param>
        /// <param name="ec">ExceptionCollector for collecting problems. Collected events are context-free.</param>
        /// <returns>If successful, an untyped reference to the license object; otherwise null.</returns>
        private static IBaseLicenseGrant LoadLicense(string LicFileName, ExceptionCollector ec) {
            // Any extension on the given name is replaced with "dll". For example, "dir\App"
            // becomes "dir\App.dll".
            LicFileName = Path.ChangeExtension(Path.GetFullPath(LicFileName), "dll");
            if (File.Exists(LicFileName)) {
                Assembly asmLic = null;
                try {
                    bool wasVerified;
                    // Passing true forces verification even where the runtime would skip it. An
                    // unsigned or altered file is rejected before it is loaded.
                    if (!StrongNameSignatureVerificationEx(LicFileName, true, out wasVerified)) {
                        ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: Strong name signature of " + LicFileName + " could not be verified.");
                        return null;
                    }
                    asmLic = Assembly.LoadFrom(LicFileName);
                    if (asmLic != null) {
                        // The full public key is compared, not just the token, so the license
                        // module must be signed with the library's own key.
                        byte[] pkt = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                        if (Compare(pkt, asmLic.GetName().GetPublicKey()) != 0) {
                            ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: Unauthorized origin of assembly " + asmLic.FullName + " loaded from " + LicFileName + ".");
                            return null;
                        }
                        Type[] atLic = asmLic.GetExportedTypes();
                        ArrayList lLicGrant = new ArrayList();
                        for (int i = 0; i < atLic.Length; i++) {
                            if (typeof(IBaseLicenseGrant).IsAssignableFrom(atLic[i]) && atLic[i].IsClass) {
                                try {
                                    IBaseLicenseGrant blg = Activator.CreateInstance(atLic[i]) as IBaseLicenseGrant;
                                    lLicGrant.Add(blg);
                                    // The loop stops at the first type that instantiates, so the
                                    // count is never above one, and the branch for several objects
                                    // is not reached.
                                    break;
                                } catch (Exception ex) {
                                    ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: Exception instantiating type '" + (atLic[i])?.ToString() + "' from assembly " + asmLic.FullName + ".", ex);
                                    continue;
                                }
                            }
                        }
                        if (lLicGrant.Count == 1) {
                            // The owner description comes from the grant type's DisplayName, if
                            // one is present; otherwise it keeps its earlier value.
                            object[] aa = lLicGrant[0].GetType().GetCustomAttributes(typeof(DisplayNameAttribute), false);
                            if (aa.Length > 0) {
                                for (int i = 0; i < aa.Length; i++) {
                                    if (aa[i] is DisplayNameAttribute) {
                                        LicOwnerDescription = (aa[i] as DisplayNameAttribute).DisplayName;
                                        break;
                                    }
                                }
                            }
                            return lLicGrant[0] as IBaseLicenseGrant;
                        } else if (lLicGrant.Count == 0) {
                            ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: Unable to retrieve license object from assembly " + asmLic.FullName + ".");
                            return null;
                        } else {
                            ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: " + lLicGrant.Count.ToString() + " license objects retrieved from assembly " + asmLic.FullName + ", selector not available.");
                            return null;
                        }
                    } else {
                        ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: File not found, file name = " + LicFileName + ".");
                        return null;
                    }
                } catch (Exception ex) {
                    ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: Exception loading license from file " + LicFileName + ".", ex);
                    return null;
                }
            } else {
                ec.ExceptionRequest("BaseLicenseProvider.LoadLicense: File not found, file name = " + LicFileName + ".");
                return null;
            }
        }

        private static IBaseLicenseGrant GetInternalLicense(ExceptionCollector ec) {
            Assembly alc = Assembly.GetEntryAssembly();
            // Only an entry assembly signed with the library's key may supply its own grant type.
            if (Compare(Assembly.GetExecutingAssembly().GetName().GetPublicKey(), alc.GetName().GetPublicKey()) != 0) {
                ec.ExceptionRequest("BaseLicenseProvider.GetInternalLicense: Use of internal licensing not authorized.");
                return null;
            }
            Type[] atLic = alc.GetExportedTypes();
            for (int i = 0; i < atLic.Length; i++) {
                if (typeof(IBaseLicenseGrant).IsAssignableFrom(atLic[i]) && atLic[i].IsClass) {
                    try {
                        IBaseLicenseGrant blg = Activator.CreateInstance(atLic[i]) as IBaseLicenseGrant;
                        return blg;
                    } catch (Exception ex) {
                        ec.ExceptionRequest("BaseLicenseProvider.GetInternalLicense: Exception instantiating type '" + (atLic[i])?.ToString() + "' from assembly " + alc.FullName + ".", ex);
                        continue;
                    }
                }
            }
            ec.ExceptionRequest("Internal license not available.");
            return null;
        }
        #endregion

        /// <summary>
        /// Stores the only instance of grant object loaded during type constructor execution
        /// </summary>
        private static readonly IBaseLicenseGrant LicGrant = null;

        /// <summary>
        /// Static constructor attempts to find a license grant.
        /// </summary>
        /// <remarks>
        /// Scope: Assembly.
        /// </remarks>
        static BaseLicenseProvider() {
            // Lookup order: a grant type in the entry assembly, then a module named after the
            // entry assembly, then the fixed module name, both in the application directory, then
            // the same two names in each folder listed by the environment variable. The first
            // grant that loads wins.
            ExceptionCollector ec = new ExceptionCollector();
            try {
                string strDirName = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).AbsoluteOrFilePath());
                string strAlcName = Assembly.GetEntryAssembly().GetName().Name;

                LicGrant = GetInternalLicense(ec);

                if (LicGrant == null)
                    LicGrant = LoadLicense(Path.Combine(strDirName, strAlcName), ec);

                if (LicGrant == null)
                    LicGrant = LoadLicense(Path.Combine(strDirName, BaseLicenseProvider.LicFileName), ec);

                if (LicGrant == null) {
                    string EnvVarLocation = Basics.EnvironmentVariable.Get(BaseLicenseProvider.EnvironmentVariable);
                    string[] acLicLocations = Basics.EnvironmentVariable.Value2Locations(EnvVarLocation);
                    for (int i = 0; i < acLicLocations.Length; i++) {
                        LicGrant = LoadLicense(Path.Combine(acLicLocations[i], strAlcName), ec);
                        if (LicGrant != null) {
                            break;
                        }

                        LicGrant = LoadLicense(Path.Combine(acLicLocations[i], BaseLicenseProvider.LicFileName), ec);
                        if (LicGrant != null) {
                            break;
                        }
                    }
                }

                // The entry assembly's version is hashed into the key passed to the date check; a
                // failed check clears any grant already found, so a license module alone cannot
                // pass once the check fails.
                if (!IsWinHash("T-" + ToHash(Assembly.GetEntryAssembly().GetName().Version.ToString()).ToString())) {
                    ec.ExceptionRequest("License expiration exception.");
                    LicGrant = null;
                }
                if (LicGrant != null) {
                    // On success the problems collected so far are cleared, leaving only the load
                    // location. The log, however, is written only when no grant was found.
                    ec.Exceptions_Reset();
                    ec.ExceptionRequest("License loaded from " + LicGrant.GetType().Assembly.CodeBase);
                }
            } catch (Exception ex) {
                ec.ExceptionRequest("Type initializer exception.", ex);
            }
            if (LicGrant == null) { // Report type initializer exceptions, if anything.
                // The log path is relative, so it is written to the current working directory, not
                // to the application directory.
                var sw = new StreamWriter(BaseLicenseProvider.LicLogFileName);
                var dt = DateTime.Now;
                sw.WriteLine("Calling assembly: \n" + Assembly.GetCallingAssembly().FullName + " @ " + dt.ToLongDateString() + " - " + dt.ToLongTimeString());
                if (LicGrant == null)
                    sw.WriteLine("License assembly not loaded.");
                else
                    sw.WriteLine("License assembly loaded.");
                sw.WriteLine(ec.Exceptions.ToString("\n---> # "));
                sw.Close();
            }
        }

        /// <summary>
        /// Stores the number of BaseLicenseProvider instances to be used as ExceptionCollector ID.
        /// </summary>
        static long InstanceCounter = 0;

        /// <summary>
        /// Initializes a new instance of the BaseLicenseProvider class.
        /// </summary>
        /// <remarks>
        /// Scope: Assembly.
        /// </remarks>
        public BaseLicenseProvider() {
            InstanceCounter++;

            byte[] BAL_PublicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
            byte[] AA_PublicKeyToken = Assembly.GetCallingAssembly().GetName().GetPublicKeyToken();
            // Takes the text after "PublicKeyToken=" in the entry assembly's full name. If that
            // marker is absent, indexing [1] throws.
            string strPKT = ToHash(Assembly.GetEntryAssembly().GetName().FullName.Split(new string[] { "PublicKeyToken=" }, StringSplitOptions.None)[1]).ToString();
            // With no grant, the key is a fresh random Guid, so it cannot equal the hashed token.
            string strKey = Guid.NewGuid().ToString();
            if (LicGrant != null) {
                if (Compare(LicGrant.GetType().Assembly.GetName().GetPublicKeyToken(), BAL_PublicKeyToken) != 0)
                    throw new Exception("BaseLicenseProvider.ctor: License exception, verify " + LicGrant.GetType().FullName + " origin.");
                BaseLicense bl = LicGrant.GetGrant(new LicenseContext(), typeof(Developer), new Developer()) as BaseLicense;
                strKey = (bl != null) ? bl.LicenseKey : string.Empty;
            }
            // Instantiation is refused unless the caller is signed like this library or like the
            // core library, or the grant's key equals the hashed public key token of the entry
            // assembly.
            if ((Compare(AA_PublicKeyToken, BAL_PublicKeyToken) != 0) && (Compare(AA_PublicKeyToken, (1).GetType().Assembly.GetName().GetPublicKeyToken()) != 0) && (strPKT.CompareTo(strKey) != 0))
                throw new Exception("BaseLicenseProvider.ctor: License exception, unauthorized instantiation through '" + Assembly.GetCallingAssembly().GetName().FullName + "'.");
        } 

        /// <summary>
        /// Retrieves a license for a user control based on information held by the license context.
        /// </summary>
        /// <param name="context">A LicenseContext that is consulted to validate a license request.</param>
        /// <param name="type">The Type of the user control for which to obtain a license.</param>
        /// <param name="instance">The user control for which to obtain a license instance, or a null reference (Nothing in Visual Basic) if no instance of the user control exists at the time the request is made.</param>
        /// <param name="allowExceptions">true to throw a LicenseException if the type does not have a valid license; otherwise, false to return a null reference (Nothing in Visual Basic).</param>
        /// <returns>An instance of the License class that is valid for the requested locked type.</returns>
        /// <exception cref="LicenseException"/>
        ///<remarks>
        /// Scope: Instance.
        /// </remarks>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            License license;
            if (LicGrant == null) {
                if (allowExceptions)
                    throw new LicenseException(type, instance, "No license loaded, see BaseLicenseGrant.Log for details.");
                return null;
            }
            // The grant's assembly must carry this library's public key token on every request,
            // not only at load time.
            if (Compare(LicGrant.GetType().Assembly.GetName().GetPublicKeyToken(), typeof(BaseLicenseProvider).Assembly.GetName().GetPublicKeyToken()) != 0) {
                if (allowExceptions)
                    throw new LicenseException(type, instance, "Verify " + LicGrant.GetType().FullName + ".");
                return null;
            }
            // A null grant result counts as no license; it throws or returns null, depending on
            // allowExceptions.
            license = LicGrant.GetGrant(context, type, instance);
            if (license != null)
                return license;
            if (allowExceptions)
                throw new LicenseException(type, instance);
            return null;
        }

        public sealed class Developer {
        }
    }

    /// <summary>
    /// Class implements a collection that performs sorting on insertion
    /// and can optionally let the developer reduce the size of the collection
    /// by allowing a maximum number of elements. When maximum is reached and an
    /// element is added, the minimum element of the collection is removed.
    /// </summary>
    /// <remarks>
    /// <para>In this implementation the bottom object of the sorted list is
    /// the minimum element. The collection expands also on the right side
    /// of the Bottom element. To enable an efficient implementation for sorting,
    /// the comparison funcion is the one used in IComparable (x.CompareTo(y)).</para>
    /// <remarks>
    /// <para>Scope: Instance.</para>
    /// </remarks>
    /// </remarks>
    public class BufferSorted<ObjType> : ObjectBaseChangeableModifiable, ICloneable, IChangeable, IModifiable {

        /// <summary>
        /// Static function used internally for casting into IComparable.
        /// </summary>
        /// <param name="obj1">First object to be compared.</param>
        /// <param name="obj2">Second object to be compared.</param>
        /// <returns>A signed number indicating the relative values of obj1 and obj2.</returns>
        /// <remarks>
        /// Scope: Type.
        /// </remarks>
        public static int Compare(IComparable obj1, IComparable obj2) {
            // Equal references, including two nulls, compare as 0. Null sorts below any non-null
            // value.
            return ReferenceEquals(obj1, obj2) ? 0 : (obj1 == null) ? -1 : (obj2 == null) ? 1 : obj1.CompareTo(obj2);
        }

        /// <summary>
        /// Expression used to describe state null.
        /// </summary>
        public static ObjType Null;

        /// <summary>
        /// Minimum value for LengthMax.
        /// </summary>
        public const int LengthMaxMin = 2;

        public Func<ObjType, ObjType, int> CompareObjType;

        public object Tag;

        private static int Compare_CastToIComparable(ObjType obj1, ObjType obj2) {
            return Compare((obj1 as IComparable), (obj2 as IComparable));
        }

        /// <summary>
        /// Container of elements, holds a reference to them.
        /// </summary>
        /// <remarks>
        /// Scope: Object.
        /// </remarks>
        List<ObjType> lst_History = new List<ObjType>();

        /// <summary>
        /// Maximum allowed number of objects.
        /// </summary>
        /// <remarks>
        /// Scope: Object.
        /// </remarks>
        int LengthMax_ = 1024;

        /// <summary>
        /// Constructor assumes ObjType is IComparable.
        /// </summary>
        /// <remarks>
        /// <para>Some objects perform timely comparisons of the objects in the sorted buffer. For example, the queue may hold
        /// matrices to be decomposed - any cach√© miss performing a comparison could have a negative impact in performance.</para>
        /// <para>Scope: Object.</para>
        /// </remarks>
        public BufferSorted() {
            // Without IComparable, CompareObjType stays null and must be set before any Add or
            // IndexOf call.
            if (typeof(IComparable).IsAssignableFrom(typeof(ObjType))) CompareObjType = new Func<ObjType, ObjType, int>(Compare_CastToIComparable);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="LengthMax">Maximum allowed number of objects.</param>
        /// <remarks>
        /// <para>Some objects perform timely comparisons of the objects in the sorted buffer. For example, the queue may hold
        /// matrices to be decomposed - any cach√© miss performing a comparison could have a negative impact in performance.</para>
        /// <para>Scope: Object.</para>
        /// </remarks>
        public BufferSorted(int LengthMax, Func<ObjType, ObjType, int> CompareObjType) {
            this.CompareObjType = CompareObjType;
            // Set through the property, so values below LengthMaxMin are raised to it and the list
            // is trimmed.
            this.LengthMax = LengthMax;
        }

        #region Public instance properties

        /// <summary>
        /// Gets Objects in the buffer.
        /// </summary>
        /// <value>
        /// Array with Objects.
        /// </value>
        /// <remarks>
        /// Scope: Instance.
        /// </remarks>
        public ObjType[] Objects {
            get {
                return lst_History.ToArray();
            }
            set {
                // A null value empties the buffer; Clear relies on this, and the change event
                // still fires.
                if (value == null) value = new ObjType[] { };
                lst_History.Clear();
                lst_History.AddRange(value);
                if (ObjectsChanged != null) ObjectsChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ObjectsChanged;

        public void Clear() {
            Objects = null;
        }

        /// <summary>
        /// Gets the current Length (number of objects in collection).
        /// </summary>
        /// <remarks>
        /// Scope: Instance.
        /// </remarks>
        public int Length {
            get {
                return lst_History.Count;
            }
        }

        /// <summary>
        /// Gets or sets the maximum allowed length of the collection.
        /// </summary>
        /// <value>
        /// Maximum allowed length of the collection. If the new value is
        /// smaller than Length, the minimum elements (right of the
        /// Bottom element) are removed and not undoable.
        /// </value>
        /// <remarks>
        /// <para><c>LengthMax</c> can not be smaller than <c>Length</c>Min</c>.</para>
        /// <para>Scope: Instance.</para>
        /// </remarks>
        public int LengthMax {
            get {
                return LengthMax_;
            }
            set {
                // For example, 0 or a negative value becomes 2.
                LengthMax_ = Math.Max(LengthMaxMin, value);
                EnforceLengthMax();
            }
        }

        /// <summary>
        /// Gets the object at <paramref name="index"/>th position.
        /// </summary>
        /// <param name="index">The position in the history.</param>
        /// <value>
        /// A reference to the requested object.
        /// </value>
        /// <remarks>
        /// Scope: Instance.
        /// </remarks>
        public ObjType this[int index] {
            get {
                return lst_History[index];
            }
        }

        #endregion

        #region Public instance methods

        /// <summary>
        /// Checks the presence of an object in the buffer.
        /// </summary>
        /// <param name="Obj">Object to look for.</param>
        /// <returns>
        /// True if the object is in the buffer.
        /// </returns>
        /// <remarks>
        /// Scope: Instance.
        /// </remarks>
        public bool Contains(ObjType Obj) {
            return lst_History.Contains(Obj);
        }

        /// <summary>
        /// Gets the index of <paramref name="Obj"/> in the sorted list, or its complementary.
        /// </summary>
        /// <param name="Obj">Object not necessarily in the list.</param>
        /// <returns>
        /// If positive or zero, the index of <paramref name="Obj"/>,which is in sorted list; if
        /// negative, the complement of the index where insertion should occur, using bitwise negation.
        /// </returns>
        /// <remarks>
        /// <para>Principle is based on the structure of the caller that compares next with current
        /// and if less than zero (meaning next top for DVD structure) inserts next on top
        /// of current, i.e., inserts in a decreasing order (current) with top on task with next highest priority (next).</para>
        /// <para>Scope: Instance.</para>
        /// </remarks>
        public int IndexOf(ObjType Obj) {
            // A result of 0 is ambiguous: either a match at index 0 or insertion at the front. Add
            // resolves this by comparing again.
            int c = lst_History.Count;
            int r_ii;
            // Empty lists and values below the first element both map to position 0.
            if ((c == 0) || (CompareObjType(Obj, lst_History[0]) < 0))
                r_ii = 0;
            else if (CompareObjType(Obj, lst_History[c - 1]) > 0)
                r_ii = -c;
            else {
                int ii = 0;
                int jj = c - 1;
                while (true) {
                    int i = (ii + jj) / 2;
                    // When the range has narrowed to adjacent indices, both ends are tested for
                    // equality. Otherwise the insertion point before jj is returned, negated.
                    if ((i == ii) || (i == jj)) {
                        r_ii = (CompareObjType(Obj, lst_History[ii]) == 0) ? ii : (CompareObjType(Obj, lst_History[jj]) == 0) ? jj : -jj;
                        break;
                    }
                    int cp;
                    cp = CompareObjType(Obj, lst_History[i]);
                    if (cp == 0) {
                        r_ii = i;
                        break;
                    } else if (cp < 0) {
                        jj = i;
                        if (ii + 1 < jj)
                            continue;
                        else {
                            r_ii = (CompareObjType(Obj, lst_History[ii]) == 0) ? ii : -jj;
                            break;
                        }
                    } else {
                        ii = i;
                        if (ii + 1 < jj)
                            continue;
                        else {
                            r_ii = (CompareObjType(Obj, lst_History[jj]) == 0) ? jj : -jj;
                            break;
                        }
                    }
                }
            }
            return r_ii;
        }

        /// <summary>
        /// Adds an object to the sorted list.
        /// </summary>
        /// <param name="Obj">A reference to the object to be added to the list of sorted objects.</param>
        /// <remarks>
        /// <para>No check for the presence of this object is performed.</para>
        /// <para>Scope: Instance.</para>
        /// </remarks>
        public void Add(ObjType Obj) {
            if (lst_History.Count == 0) {
                lst_History.Add(Obj);
                if (ObjectsChanged != null) ObjectsChanged(this, EventArgs.Empty);
                return;
            }
            int iso = IndexOf(Obj);
            // A positive index is an existing equal element, so duplicates are never added.
            if (iso > 0)
                return;
            if (iso == 0) {
                if (CompareObjType(Obj, lst_History[0]) == 0)
                    return;
                // With the buffer full, a new minimum is dropped, because trimming would remove it
                // straight away.
                if (lst_History.Count >= LengthMax) // We have an element in position zero that has a lowest or equal priority.
                    return;
            }
            // Negating gives the insertion index; for example, -3 inserts at position 3.
            lst_History.Insert(-iso, Obj);
            EnforceLengthMax();
            if (ObjectsChanged != null) ObjectsChanged(this, EventArgs.Empty);
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Clone the object.
        /// </summary>
        /// <returns>
        /// Reference to <see cref="ICloneable"/> object cloned.
        /// </returns>
        /// <remarks>
        /// Scope: Instance.
        /// </remarks>
        public object Clone() {
            // The clone keeps this instance's comparer, and gets no event handlers or Tag.
            BufferSorted<ObjType> bs = new BufferSorted<ObjType>();
            bs.CompareObjType = CompareObjType;
            bs.lst_History.AddRange(this.lst_History);
            bs.LengthMax_ = LengthMax_;
            return bs;
        }

        #endregion

        #region Object Overrides

        /// <summary>
        /// Outputs a humanly-readable <see cref="string"/>.
        /// </summary>
        /// <returns>
        /// String containing the current Length and LengthMax.
        /// </returns>
        /// <remarks>
        /// Scope: Instance.
        /// </remarks>
        public override string ToString() {
            return "BufferSorted<" + typeof(ObjType).Name + ">.Length=" + Length.ToString() + ".LengthMax=" + LengthMax.ToString();
        }

        #endregion

        #region Private instance methods

        /// <summary>
        /// Enforces LengthMax_ constraint.
        /// </summary>
        /// <remarks>
        /// Scope: Instance.
        /// </remarks>
        private void EnforceLengthMax() {
            // Elements are removed from index 0, the smallest end. For example, a count of 1030
            // with a limit of 1024 removes the six smallest.
            if (lst_History.Count > LengthMax_)
                lst_History.RemoveRange(0, lst_History.Count - LengthMax_);
        }
        #endregion

    }

    public class chars {

        private string s;

        public static implicit operator string(chars s) {
            return s.s;
        }

        public static implicit operator chars(string s) {
            return new chars(s);
        }

        public static implicit operator ushort[] (chars s) {
            string str = s.s;
            ushort[] ua = new ushort[str.Length];
            for (int i = 0; i < ua.Length; i++) ua[i] = str[i];
            return ua;
        }

        public static implicit operator chars(ushort[] us) {
            StringBuilder sb = new StringBuilder(us.Length);
            for (int i = 0; i < us.Length; i++) sb.Append((char)us[i]);
            return (chars)sb.ToString();
        }

        public static chars operator ^(chars s1, chars s2) {
            string str1 = s1.s;
            string str2 = s2.s;
            int l1 = str1.Length;
            int l2 = str2.Length;
            StringBuilder sb = new StringBuilder(str1);
            // The second string is repeated cyclically to the length of the first; the result
            // always has the first string's length. An empty second string with a non-empty first
            // causes a division by zero.
            for (int i = 0; i < l1; i++) sb[i] = (char)(str1[i] ^ str2[i % l2]);
            return (chars)sb.ToString();
        }
        public static chars operator &(chars s1, chars s2) {
            string str1 = s1.s;
            string str2 = s2.s;
            int l1 = str1.Length;
            int l2 = str2.Length;
            StringBuilder sb = new StringBuilder(str1);
            for (int i = 0; i < l1; i++) sb[i] = (char)(str1[i] & str2[i % l2]);
            return (chars)sb.ToString();
        }
        public static chars operator |(chars s1, chars s2) {
            string str1 = s1.s;
            string str2 = s2.s;
            int l1 = str1.Length;
            int l2 = str2.Length;
            StringBuilder sb = new StringBuilder(str1);
            for (int i = 0; i < l1; i++) sb[i] = (char)(str1[i] | str2[i % l2]);
            return (chars)sb.ToString();
        }

        public static chars operator ~(chars s) {
            string str = s.s;
            int l = str.Length;
            StringBuilder sb = new StringBuilder(str);
            // Reverses the string; applying it twice gives back the original.
            for (int i = 0; i < l; i++) sb[i] = str[l - (i + 1)];
            return (chars)sb.ToString();
        }

        public static chars operator >>(chars s, int shift) {
            // A negative shift is turned into the opposite rotation, so s >> -n equals s << n.
            if (shift < 0) return (s << -shift);
            string str = s.s;
            int l = str.Length;
            // Rotations wrap modulo the length, so shifting by a whole multiple of the length
            // returns the text unchanged. An empty string causes a division by zero.
            shift = shift % l;
            if (shift == 0) return (chars)s.s;
            StringBuilder sb = new StringBuilder(str);
            // Rotates right: for "abcd" >> 1, position 0 takes str[3], giving "dabc". The <<
            // operator undoes it.
            for(int i = 0; i < l; i++) sb[i] = str[(l + i - shift) % l];
            return (chars)sb.ToString();
        }

        public static chars operator <<(chars s, int shift) {
            if (shift < 0) return (s >> -shift);
            string str = s.s;
            int l = str.Length;
            shift = shift % l;
            if (shift == 0) return (chars)s.s;
            StringBuilder sb = new StringBuilder(str);
            for(int i = 0; i < l; i++) sb[i] = str[(i + shift) % l];
            return (chars)sb.ToString();
        }

        private static Random rd = new Random(unchecked((int)(DateTime.Now.Ticks % int.MaxValue)));
        /// <summary>
        /// Replaces every character with a random one from 0 to 127, keeping the length. The result
        /// is not reversible.
        /// </summary>
        public static chars operator !(chars s) {
            StringBuilder sb = new StringBuilder(s);
            for (int i = 0; i < s.Length; i++)
                sb[i] = (char)rd.Next(128);
            return sb.ToString();
        }

        public static bool operator ==(chars s1, chars s2) {
            // Compares the wrapped strings by value; a null operand on either side throws.
            return s1.s == s2.s;
        }

        public static bool operator !=(chars s1, chars s2) {
            return s1.s != s2.s;
        }

        public chars() {
            this.s = string.Empty;
        }

        public chars(string s) {
            this.s = s;
        }

        private int Length {
            get { return s.Length; }
        }

        public override string ToString() {
            return s;
        }

        public override bool Equals(object obj) {
            if (obj is chars)
                return this.s.Equals((obj as chars).s);
            else
                return base.Equals(obj);
        }

        public override int GetHashCode() {
            return s.GetHashCode();
        }


    }
}
