using System;
using System.Runtime.InteropServices;

namespace RSLEWrapper
{
    /// \brief A node entry as the DTL library reports it; the strings are native ANSI strings.
    public unsafe struct _NodeInfo
    {
        public uint Type;
        public sbyte* Name;
        public sbyte* Address;
        public sbyte* PrivateAddress;
        public sbyte* HardwareId;
        public sbyte* DisplayName;
        public sbyte* Catalog;
        public sbyte* PortLabel;
        public uint OID;
        public uint SerialNumber;
        public uint DownstreamPort;
        public sbyte* Path;
        public bool HasChildren;
        public bool IsUserCreated;
        public bool IsIncomingPort;
    }

    /// \brief A driver entry as the DTL library reports it.
    public unsafe struct dtldriver_ex
    {
        public ushort Type;
        public ushort MfgMask;
        public ushort NetworkType;
        public ushort DriverID;
        public sbyte* ServerName;
        public sbyte* DriverName;
        public sbyte* DriverAlias;
    }

    /// \brief The handle of a loaded native library.
    public struct HINSTANCE__
    {
    }

    public partial class SNodeInfo
    {
        /// \brief Copies every field of a native node entry; a null string pointer gives a null string.
        public unsafe SNodeInfo(_NodeInfo ndInfo)
        {
            Type = ndInfo.Type;
            Name = Marshal.PtrToStringAnsi((IntPtr)ndInfo.Name);
            Address = Marshal.PtrToStringAnsi((IntPtr)ndInfo.Address);
            PrivateAddress = Marshal.PtrToStringAnsi((IntPtr)ndInfo.PrivateAddress);
            HardwareId = Marshal.PtrToStringAnsi((IntPtr)ndInfo.HardwareId);
            DisplayName = Marshal.PtrToStringAnsi((IntPtr)ndInfo.DisplayName);
            Catalog = Marshal.PtrToStringAnsi((IntPtr)ndInfo.Catalog);
            PortLabel = Marshal.PtrToStringAnsi((IntPtr)ndInfo.PortLabel);
            OID = ndInfo.OID;
            SerialNumber = ndInfo.SerialNumber;
            DownstreamPort = ndInfo.DownstreamPort;
            Path = Marshal.PtrToStringAnsi((IntPtr)ndInfo.Path);
            HasChildren = ndInfo.HasChildren;
            IsUserCreated = ndInfo.IsUserCreated;
            IsIncomingPort = ndInfo.IsIncomingPort;
        }
    }

    public partial class DriverInfo
    {
        /// \brief Copies the fields of a native driver entry.
        public unsafe DriverInfo(dtldriver_ex driver)
        {
            Type = driver.Type;
            MfgMask = driver.MfgMask;
            NetworkType = driver.NetworkType;
            DriverID = driver.DriverID;
            ServerName = Marshal.PtrToStringAnsi((IntPtr)driver.ServerName);
            DriverName = Marshal.PtrToStringAnsi((IntPtr)driver.DriverName);
            DriverAlias = Marshal.PtrToStringAnsi((IntPtr)driver.DriverAlias);
        }
    }

    /// \brief The C-runtime calls of this library, handed on to the runtime's own native memory calls.
    internal static unsafe class LibMSVCR
    {
        public static uint strnlen(sbyte* str, uint maxCount)
        {
            uint len = 0;
            while (len < maxCount && str[len] != 0)
                len++;
            return len;
        }

        public static void* malloc(uint size)
        {
            return NativeMemory.Alloc(size);
        }

        public static void memcpy(void* dest, uint destSize, void* src, uint count)
        {
            Buffer.MemoryCopy(src, dest, destSize, count);
        }

        public static void* OperatorNew(uint size)
        {
            return NativeMemory.Alloc(size);
        }

        public static void OperatorDelete(void* block)
        {
            NativeMemory.Free(block);
        }

        public static void ZeroMemory(void* dest, uint size)
        {
            NativeMemory.Clear(dest, size);
        }
    }
}

namespace std
{
    /// \brief A native vector of pointers: its storage's first, last and end.
    public unsafe struct PointerVector
    {
        public void** First;
        public void** Last;
        public void** End;

        /// \brief Makes the vector empty and returns it.
        public static PointerVector* Construct(PointerVector* vector)
        {
            vector->First = null;
            vector->Last = null;
            vector->End = null;
            return vector;
        }

        /// \brief Releases the vector's storage and, when bit 1 of flags is set, the vector's own block.
        public static void DeletingDestructor(PointerVector* vector, uint flags)
        {
            RSLEWrapper.LibMSVCR.OperatorDelete(vector->First);
            Construct(vector);
            if ((flags & 1u) != 0)
                RSLEWrapper.LibMSVCR.OperatorDelete(vector);
        }
    }
}
