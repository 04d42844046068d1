using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

namespace RSLEWrapper
{
    //! \defgroup SNodeInformation The information that contains the SNode
    //! \ingroup SNodeWrapper
    //! It holds the information of the SNode.
    //! \{

    /// \brief This class holds the SNode Information.
    /// \details SNodeInfo class holds the values that hold SNode Address, CatalogName, PortLabel, HasChildren, Path and CIPPath etc.
    public partial class SNodeInfo
    {
        public uint Type;                   /*!<  WORD Type ,Indicates the Type of the SNode*/
        public uint OID;                    /*!<  WORD OID  ,Indicates the OID of the SNode*/
        public uint SerialNumber;           /*!<  WORD SerialNumber ,Contain SNode Serial number*/
        public uint DownstreamPort;         /*!<  WORD DownstreamPort ,Port number of the device*/
        public string Name;                 /*!<  String Name ,Holds the SNode Name*/
        public string Address;              /*!<  String Address ,Holds the SNode address*/
        public string PrivateAddress;       /*!<  String PrivateAddress ,Holds the SNode Private address */
        public string HardwareId;           /*!<  String HardwareId ,Holds the SNode Hardware Id*/
        public string DisplayName;          /*!<  String DisplayName ,Holds the SNode display name*/
        public string Catalog;              /*!<  String CatalogName ,Holds the SNode CatalogName */
        public string PortLabel;            /*!<  String PortLabel ,Holds the SNode Port Label*/
        public string Path;                 /*!<  String Path ,Holds the SNode Path*/
        public string CIPPath;              /*!<  String CipPath ,Holds the Cippath of the SNode*/
        public string Icon;                 /*!<  String Icon ,Holds the Icon of the SNode*/
        public bool HasChildren;            /*!<  Bool HasChildren ,Hold the boolean value,checks whether the Snode has any children or not*/
        public bool IsUserCreated;          /*!<  Bool IsUserCreated ,Flag indicates SNode is created by the user*/
        public bool IsIncomingPort;         /*!<  Bool IsIncomingPort ,Flag indicates the SNode is an incoming port*/

        //! \fn public SNodeInfo
        //! \brief constructor
        //! \details It initializes the numeric and boolean Members of the SNodeInfo class.
        //! 
        //! **Class Members***\n
        //!- TYPE WORD Type - The SNode Type
        //!- TYPE WORD OID - The SNode ID
        //!- TYPE WORD SerialNumber - The SNode Serial Number
        //!- TYPE WORD DownstreamPort - The SNode port
        //!- TYPE Bool HasChildren - if Node has any children
        //!- TYPE Bool IsUserCreated - is the Snode User created
        //!- TYPE Bool IsIncomingPort - is the Snode an incoming port
        //!
        //!\return none: it returns nothing
        //!\}
        public SNodeInfo()
        {
            // The string fields are left null, so consumers of PropertiesBag can receive null
            // values.
            Type = 0 ;
            OID = 0;
            SerialNumber = 0;
            DownstreamPort = 0;
            HasChildren = false;
            IsUserCreated = false;
            IsIncomingPort = false;
        }

        /// \brief Gets list of SNodeInfo objects
        /// \param *ndInfo Pointer to the array of DTL NodeInfo objects
        /// \param count Total number of SNodes
        /// \details This function fetches the list of details of the SNodes and releases the native memory.
        /// \return Returns a list of SNode
        public static unsafe List<SNodeInfo> FetchNodeResults(_NodeInfo* ndInfo, uint count)
        {

            // The caller hands over ownership of the array and its strings. After this call
            // neither may be touched again. With a count of zero, only the array is freed and an
            // empty list is returned.
            List<SNodeInfo> nodeInfos = new List<SNodeInfo>();

            uint currNode;
            for (currNode = 0; currNode < count; currNode++)
            {
                nodeInfos.Add(new SNodeInfo(ndInfo[currNode]));
                // Release the native strings held by the node entry
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].Name);
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].HardwareId);
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].PrivateAddress);
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].Address);
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].DisplayName);
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].PortLabel);
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].Path);
                Marshal.FreeHGlobal((IntPtr)ndInfo[currNode].Catalog);
            }
            // The array itself is freed once, after every entry's strings have been released.
            // Clearing ndInfo affects only this local copy of the pointer.
            if (ndInfo != null)
            {
                Marshal.FreeHGlobal((IntPtr)ndInfo);
                ndInfo = null;
            }

            return nodeInfos;
        }

        //! \fn public static List<string> PropertiesNames()
        //! \brief holds name of the all the properties of the SNodeInfoClass
        //! \details This function fetches the name of the all the properties. 
        //! **Return  Properties**\n
        //!-Type
        //!-Address
        //!-PrivateAddress
        //!-DownStreamPort
        //!-HardwareID
        //!-Catalog
        //!-Display
        //!-PortLabel
        //!-HasChildren
        //!-IsUserCreated
        //!-IsIncomingPort
        //!-Path
        //!-CIPPath
        //!-Oid
        //!-SerialNumber
        //!-Icon
        //!
        public static List<string> PropertiesNames()
        {
            // This order is the order callers see the property names in. It differs slightly from
            // the insertion order in PropertiesBag, where HardwareID comes before DownStreamPort.
            List<string> properties = new List<string>();
            properties.Add(TypeName);
            properties.Add(AddressName);
            properties.Add(PrivateAddressName);
            properties.Add(DownStreamPortName);
            properties.Add(HardwareIdName);
            properties.Add(CatalogName);
            properties.Add(DisplayNameName);
            properties.Add(PortLabelName);
            properties.Add(HasChildrenName);
            properties.Add(IsUserCreatedName);
            properties.Add(IsIncomingPortName);
            properties.Add(PathName);
            properties.Add(CIPPathName);
            properties.Add(OidName);
            properties.Add(SerialNumberName);
            properties.Add(IconName);

            return properties;
        }
        //! \fn public Dictionary<string, object> PropertiesBag()
        //! \brief returns list of object holding name of the all the properties and there value of the SNodeInfoClass.
        //!
        //! \details This function fetches the name of the all the properties with the values of the property.
        //! 
        //!
        public Dictionary<string, object> PropertiesBag()
        {
            // Dictionary.Add throws on a duplicate key, so every name constant used here must stay
            // distinct.
            Dictionary<string, object> output = new Dictionary<string, object>();
            output.Add(TypeName, Type);
            output.Add(AddressName, Address);
            output.Add(PrivateAddressName, PrivateAddress);
            output.Add(HardwareIdName, HardwareId);
            output.Add(DownStreamPortName, DownstreamPort);
            output.Add(CatalogName, Catalog);
            output.Add(DisplayNameName, DisplayName);
            output.Add(PortLabelName, PortLabel);
            output.Add(HasChildrenName, HasChildren);
            output.Add(IsUserCreatedName, IsUserCreated);
            output.Add(IsIncomingPortName, IsIncomingPort);
            output.Add(PathName, Path);
            output.Add(CIPPathName, CIPPath);
            output.Add(OidName, OID);
            output.Add(SerialNumberName, SerialNumber);
            output.Add(IconName, Icon);

            return output;
        }

        /// <summary>
        /// These strings are the keys used by PropertiesNames and PropertiesBag, so renaming one
        /// changes what callers look up.
        /// </summary>
        public const string TypeName = "Type";
        public const string OidName = "Oid";
        public const string SerialNumberName = "SerialNumber";
        public const string DownStreamPortName = "DownStreamPort";
        public const string AddressName = "Address";
        public const string PrivateAddressName = "PrivateAddress";
        public const string HardwareIdName = "HardwareID";
        /// <summary>
        /// The key for DisplayName is "Display", not the field name.
        /// </summary>
        public const string DisplayNameName = "Display";
        public const string CatalogName = "Catalog";
        public const string PortLabelName = "PortLabel";
        public const string PathName = "Path";
        public const string CIPPathName = "CIPPath";
        public const string IconName = "Icon";
        public const string HasChildrenName = "HasChildren";
        public const string IsUserCreatedName = "IsUserCreated";
        public const string IsIncomingPortName = "IsIncomingPort";
    }

    public class DeviceProperties
    {
        public const string VendorIDName = "VendorID";
        public const string ProductTypeName = "ProductType";
        public const string ProductCodeName = "ProductCode";
        public const string StatusName = "DeviceStatus";
        public const string SerialNumberName = "SerialNum";
        public const string MajorRevisionName = "MajorRevision";
        public const string MinorRevisionName = "MinorRevision";
        public const string SubMinorRevisionName = "SubMinorRevision";
        public const string HWMajorName = "HwMajor";
        public const string HWMinorName = "HwMinor";

        public const string DisplayName = "DisplayName";
        public const string NVSInfoName = "NVSInfo";
        public const string EIPSOStateName = "EIPSOState";
        //common states
        public const string OwnedName = "Owned";
        public const string ConfiguredName = "Configured";
        public const string MinorRecoverableFaultName = "Minor Recoverable Fault";
        public const string MinorUnrecoverableFaultName = "Minor Unrecoverable Fault";
        public const string MajorRecoverableFaultName = "Major Recoverable Fault";
        public const string MajorUnrecoverableFaultName = "Major Unrecoverable Fault";

        public static List<string> PropertiesNames()
        {
            // EIPSOState is listed here, but DisplayName and NVSInfo are not.
            List<string> properties = new List<string>();
            properties.Add(MajorRevisionName);
            properties.Add(MinorRevisionName);
            properties.Add(SubMinorRevisionName);
            properties.Add(ProductCodeName);
            properties.Add(ProductTypeName);
            properties.Add(VendorIDName);
            properties.Add(StatusName);
            properties.Add(SerialNumberName);
            properties.Add(EIPSOStateName);
            return properties;
        }
        private static string FetchStatus(uint status)
        {
            string res;
            // The checks run from most to least severe, and only the first set bit decides the
            // result. For example, 0x0805 gives Major Unrecoverable Fault even though the
            // Configured and Owned bits are also set.
            if ((status & 0x00000800) != 0)
            {
                res = MajorUnrecoverableFaultName;
            }
            else if ((status & 0x00000400) != 0)
            {
                res = MajorRecoverableFaultName;
            }
            else if ((status & 0x00000200) != 0)
            {
                res = MinorUnrecoverableFaultName;
            }
            else if ((status & 0x00000100) != 0)
            {
                res = MinorRecoverableFaultName;
            }
            else if ((status & 0x00000004) != 0)
            {
                res = ConfiguredName;
            }
            else if ((status & 0x00000001) != 0)
            {
                res = OwnedName;
            }
            else
            {
                // A status with none of the tested bits set, such as 0, maps to an empty string
                // rather than to null.
                res = "";
            }
            return res;
            
        }
    }

    /// \brief This class holds the information of a driver.
    /// \details It holds the type, manufacturer mask, network type, id, server name, name and alias of the driver.
    public partial class DriverInfo
    {
        /// <summary>
        /// Only the numeric fields are set to zero. The three strings start as null until they are
        /// filled from a driver entry.
        /// </summary>
        public DriverInfo()
        {
            Type = 0;
            MfgMask = 0;
            NetworkType = 0;
            DriverID = 0;
        }

        public ushort Type;
        public ushort MfgMask;
        public ushort NetworkType;
        public ushort DriverID;
        public string ServerName;
        public string DriverName;
        public string DriverAlias;


    }
}

namespace RSLEWrapper
{
    //! The DTL BrowseProvider Class.
    /*! DTL interface wrapper
    \ingroup LEDTransport
    */
    public partial class BrowseProvider : IDisposable
    {
#region HELPER METHODS

        /// <summary>
        /// Get a null-terminated string, inclusive of the null-character, a pointer to which is returned by this function
        /// </summary>
        /// <param name="str">The null-terminated string to copy</param>
        /// <returns>The copied null-terminated string</returns>
        private static unsafe sbyte* GetStringCopy(sbyte* str)
        {
            // The length is capped at int.MaxValue - 1, so that len + 1 can still fit in an int
            // for the allocation.
            int len = (int)LibMSVCR.strnlen(str, int.MaxValue - 1);
            // The copy is allocated with the C runtime malloc. The caller owns it and must release
            // it with the matching runtime free, not with Marshal.FreeHGlobal.
            sbyte* ret = (sbyte*)LibMSVCR.malloc((uint)(len + 1));

            // The terminator is written separately because memcpy copies only the len characters,
            // not the source's null.
            ret[len] = 0;

            LibMSVCR.memcpy(ret, (uint)(len + 1), str, (uint)len);

            return ret;
        }



        /// <summary>
        /// Used to create a list of DriverInfo objects given a pointer to an array of driver entries
        /// </summary>
        /// <param name="drivers">Array of driver entries</param>
        /// <param name="count">Total number of drivers</param>
        /// <returns>List of DriverInfo objects</returns>
        private static unsafe List<DriverInfo> FetchDriversResults(dtldriver_ex* drivers, uint count)
        {

            // Each DriverInfo is built from one driver entry. This method never frees the entries,
            // so the caller still owns that memory.
            List<DriverInfo> driverInfos = new List<DriverInfo>();

            uint currDriver;
            for (currDriver = 0; currDriver < count; currDriver++)
            {
                driverInfos.Add(new DriverInfo(drivers[currDriver]));
            }

            return driverInfos;
        }

        /// <summary>
        /// Maps a DTL error status, together with its extended status, to the status reported to the caller
        /// </summary>
        /// <param name="status">DTL status</param>
        /// <param name="extendStatus">Extended status</param>
        /// <returns></returns>
        private static uint HandleDTLErrorStatus(uint status, ushort extendStatus)
        {
            // Only statuses with bit 0x400 set are remapped. All other statuses are passed through
            // unchanged.
            if ((status & 0x00000400) == 0)
                return status;

            // Only a low byte of 1 is remapped. For example, status 0x401 with extended status 792
            // becomes 0xFFFF, while 0x402 is returned as it is.
            if ((status & 0xFF) == 1)
            {

                if (extendStatus == 792)
                    return 0xFFFF;
                else if (IsCIPSecurityConfigured(extendStatus) != 0)
                    return 0x0001FFFF;


            }

            // If the extended status matches neither case, the original status is reported.
            return status;
        }

        /// <summary>
        /// Returns whether the CIP Security Control mode is one of "Configured", "Configured-Exclusive, one of "Default", "Default-Exclusive", etc
        /// </summary>
        private static int IsCIPSecurityConfigured(ushort extendStatus)
        {
            // Returns 1 or 0 instead of bool, so callers compare the result against zero.
            return
                (extendStatus >= 813 && extendStatus <= 818) ||     // Configured and Configured-Exclusive, Configured-Busy, Configured-Credentials-Invalid, Configured-Data-Check-Pending, and Configured-Status-Undefined
                (extendStatus >= 2325 && extendStatus <= 2448) ? 1 : 0; // Default Exclusive, Default, Default- Status Undefined, Default-Exclusive-Status Undefined, Default-Exclusive-Untrusted-Cert, Default-Exclusive-Untrusted-Cert
        }


        /// <summary>
        /// Converts a EIPSO state to simple HEALTHY, UNASSIGNED or FAULTED
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private static int ConvertEIPSOState(byte state)
        {
            // Device healthy
            if (state == 0 || state == 5)
                return 0;
            // Unassigned
            else if (state == 2)
                return 2;
            //Faulted
            else
                return 1;
        }

#endregion HELPER METHODS



    #region CONSTRUCT/DESTRUCT/INITIALIZE/RESET

        protected unsafe BrowseProvider()
        {
            resetNeeded = false;
            devicesCipPathCache = new Dictionary<string, string>();
            isTest = false;
            initialized = false;
            locker = new object();
            resetLocker = new object();
            // The vector's block is allocated and zeroed before Construct runs, so the vector starts
            // with empty members. If the allocation fails, abandonedCalls stays null, and
            // Removeabandoned tolerates that.
            std.PointerVector* calls = (std.PointerVector*)LibMSVCR.OperatorNew((uint)sizeof(std.PointerVector));
            if (calls != null)
            {
                LibMSVCR.ZeroMemory(calls, (uint)sizeof(std.PointerVector));
                abandonedCalls = std.PointerVector.Construct(calls);
            }
            else
            {
                abandonedCalls = null;
            }
            
            // InitDtl runs last, after the caches, locks and flags it may rely on have been set.
            InitDtl();
        }

        /// <summary>
        /// This function uninitializes the DTL library and removes all the objects stored, avoiding any possible memory
        /// leaks.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Both paths do the same work because only native resources are released here. Uninit
            // comes before the abandoned-call vector is removed.
            if (disposing)
            {
                UninitDtl();
                Removeabandoned();
                return;
            }
            UninitDtl();
            Removeabandoned();
        }

        /// <summary>
        /// Loads the DTL library found beside the assembly and initializes it. Where it cannot be
        /// loaded or its init fails, initialized stays false and nothing is thrown.
        /// </summary>
        private unsafe void InitDtl()
        {
            IntPtr library;
            IntPtr init;
            if (NativeLibrary.TryLoad("dtl", typeof(BrowseProvider).Assembly, DllImportSearchPath.AssemblyDirectory, out library))
            {
                dtlInstance = (HINSTANCE__*)library;
                if (NativeLibrary.TryGetExport(library, "dtl_init", out init))
                    initialized = ((delegate* unmanaged<uint>)init)() == 0;
            }
        }

        /// <summary>
        /// Uninitializes the DTL library when it is initialized, then frees it. A second call does nothing.
        /// </summary>
        private unsafe void UninitDtl()
        {
            if (initialized)
            {
                ((delegate* unmanaged<uint>)NativeLibrary.GetExport((IntPtr)dtlInstance, "dtl_uninit"))();
                initialized = false;
            }
            if (dtlInstance != null)
            {
                NativeLibrary.Free((IntPtr)dtlInstance);
                dtlInstance = null;
            }
        }

        //! \fn public Dictionary<string, string> DevicesCipPathCache
        //! 
        //! \brief provides properties for physical path
        //! \return Returns a physical path of the device.
        public Dictionary<string, string> DevicesCipPathCache
        {
            get
            {
                return devicesCipPathCache;
            }
        }

        public unsafe void Removeabandoned()
        {

            // Setting the pointer to null after destroying the vector makes repeated calls
            // harmless.
            if (abandonedCalls != null)
            {
                std.PointerVector.DeletingDestructor(abandonedCalls, 1u);
                abandonedCalls = null;
            }
        }

        ///\brief Used To Provide A Single Instance of the Class
        public static BrowseProvider Instance
        {
            get
            {
                // Double-checked locking: the volatile field lets the first check skip the lock
                // once the instance exists. The second check stops two threads that both passed
                // the first check from each creating an instance.
                if (_instance == null)
                {
                    Monitor.Enter(syncRoot);
                    if (_instance == null)
                        _instance = new BrowseProvider();
                    Monitor.Exit(syncRoot);
                }

                return _instance;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The native cleanup has already run, so finalization is suppressed to avoid running
            // it again.
            GC.SuppressFinalize(this);
        }

        ~BrowseProvider()
        {
            Dispose(false);
        }

#endregion CONSTRUCT/DESTRUCT/INITIALIZE/RESET

#region SNODE
        /// <summary>
        /// Computes the CIP path of every SNode in the list and stores it in the SNode
        /// </summary>
        /// <param name="SNodeInfos"></param>
        public void FillSNodeInfosWithCipPath(List<SNodeInfo> SNodeInfos)
        {
            // The below function computes CIP path for all the nodes that 
            // exist in  SNodeInfos.

            int n;
            string convertedCipPath = null;
            SNodeInfo sNodeInfo = null;
            // A null list throws here. The nodes are updated in place and nothing new is returned.
            int count = SNodeInfos.Count;
            for (n = 0; n < count; n++)
            {
                sNodeInfo = SNodeInfos[n];
                convertedCipPath = ConvertHarmonyPathToCIPPath(sNodeInfo.Path);
                // A null or blank conversion leaves the node's existing CIPPath untouched instead
                // of clearing it.
                if (!string.IsNullOrWhiteSpace(convertedCipPath))
                {
                    sNodeInfo.CIPPath = convertedCipPath;
                }

                // The list  contains sNodeInfo object, which are reference type, updation of
                // CIP path is good enough to achieve desired result
            }
        }

        /// <summary>
        /// Converts a Harmony path (driver\address\port label\address...) to its CIP path
        /// (address,port,address...), answering from and filling devicesCipPathCache.
        /// </summary>
        /// <param name="harmonyPath"></param>
        /// <returns>The CIP path, or null where the path has none</returns>
        private string ConvertHarmonyPathToCIPPath(string harmonyPath)
        {
            string cipPath;
            if (string.IsNullOrWhiteSpace(harmonyPath))
                return null;
            if (devicesCipPathCache.TryGetValue(harmonyPath, out cipPath))
                return cipPath;

            // The driver comes first; then the address on it and, for each further hop, a port
            // label and the address behind that port.
            string[] segments = harmonyPath.Split('\\');
            if (segments.Length < 2 || segments.Length % 2 != 0 || Array.IndexOf(segments, "") >= 0)
                return null;

            List<string> cip = new List<string>();
            cip.Add(segments[1]);
            int n;
            for (n = 2; n < segments.Length; n += 2)
            {
                string label = segments[n];
                uint port;
                if (string.Equals(label, "Backplane", StringComparison.OrdinalIgnoreCase))
                    port = 1;
                else if (label.Length == 1 && label[0] >= 'A' && label[0] <= 'Z')
                    port = (uint)(label[0] - 'A' + 2);
                else if (!uint.TryParse(label, System.Globalization.NumberStyles.None, null, out port))
                    return null;
                cip.Add(port.ToString());
                cip.Add(segments[n + 1]);
            }

            cipPath = string.Join(",", cip);
            devicesCipPathCache[harmonyPath] = cipPath;
            return cipPath;
        }
#endregion

        private unsafe HINSTANCE__* dtlInstance;
        private bool resetNeeded;
        private static volatile BrowseProvider _instance = null;
        private static object syncRoot = new Object();
        private Dictionary<string, string> devicesCipPathCache;
        protected bool isTest;
        protected bool initialized;
        protected object locker;
        protected object resetLocker;
        public unsafe std.PointerVector* abandonedCalls;
    }
}
