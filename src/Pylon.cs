/*
 * Exposes a native camera C library to .NET through one static partial class: private extern
 * declarations bind each native entry point, and public wrappers translate between managed and
 * native shapes. The wrappers unwrap handle objects through their handle field, turn bool into 1
 * or 0 bytes and nonzero bytes or shorts back into bool, narrow pointer-sized counts to UInt32,
 * and copy native structs into the public result types. Most imports set PreserveSig=false, so a
 * failing HRESULT from the native side surfaces as a managed exception; image loading instead
 * inspects the raw HRESULT itself. Several wrappers take a buffer by ref and allocate it when
 * null, sizing it by first asking the native side. Removal callbacks are kept in
 * DeviceHandleToObject.map under its lock, added on registration and dropped on deregistration,
 * device destruction and Terminate.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PylonC.NET
{
    static public partial class Pylon
    {
        /// <summary>
        /// ImagePersistenceLoad throws this for native results other than success and
        /// buffer-too-small; because the type is internal, code outside this assembly can only
        /// catch it as System.Exception and read the native code from its HResult.
        /// </summary>
        internal class ImagePersistenceLoadException : System.Exception
        {
            /// <summary>
            /// Keeps the readable message for display and the native result code for any caller
            /// that needs to branch on the exact failure.
            /// </summary>
            public ImagePersistenceLoadException(string message, int hResult) : base(message)
            {
                // The caller reinterprets the unsigned native result as int, so a result with its
                // top bit set arrives here as a negative number; HResult holds those same 32 bits.
                HResult = hResult;
            }
        }

        // constants
        private const string DLL_NAME = "PylonC_v5_2.dll";
        /// <summary>
        /// Each of these keys names one device-info property; passing a key to
        /// DeviceInfoGetPropertyValueByName reads that property's value as a string from a
        /// device-info handle.
        /// </summary>
        public const string cPylonDeviceInfoFullNameKey = "FullName";
        public const string cPylonDeviceInfoFriendlyNameKey = "FriendlyName";
        public const string cPylonDeviceInfoVendorNameKey = "VendorName";
        public const string cPylonDeviceInfoDeviceClassKey = "DeviceClass";
        public const string cPylonDeviceInfoSerialNumberKey = "SerialNumber";
        public const string cPylonDeviceInfoUserDefinedNameKey = "UserDefinedName";
        public const string cPylonDeviceInfoModelNameKey = "ModelName";
        public const string cPylonDeviceInfoDeviceFactoryKey = "DeviceFactory";
        public const string cPylonDeviceInfoDeviceVersionKey = "DeviceVersion";
        public const string cPylonDeviceInfoAddressKey = "Address";
        public const string cPylonDeviceInfoIpAddressKey = "IpAddress";
        public const string cPylonDeviceInfoDefaultGatewayKey = "DefaultGateway";
        public const string cPylonDeviceInfoSubnetMaskKey = "SubnetMask";
        public const string cPylonDeviceInfoPortNrKey = "PortNr";
        public const string cPylonDeviceInfoMacAddressKey = "MacAddress";
        public const string cPylonDeviceInfoInterfaceKey = "Interface";
        public const string cPylonDeviceInfoIpConfigOptionsKey = "IpConfigOptions";
        public const string cPylonDeviceInfoIpConfigCurrentKey = "IpConfigCurrent";
        public const string cPylonDeviceInfoSubnetAddressKey = "SubnetAddress";
        public const string cPylonDeviceInfoPortIDKey = "PortID";
        public const string cPylonDeviceInfoDeviceIDKey = "DeviceID";
        public const string cPylonDeviceInfoInitialBaudRateKey = "InitialBaudRate";
        public const string cPylonDeviceInfoDeviceGUIDKey = "DeviceGUID";
        public const string cPylonDeviceInfoManufacturerInfoKey = "ManufacturerInfo";
        /// <summary>
        /// The access modes are distinct bits with Monitor as zero, so an OR of them keeps every
        /// chosen flag recoverable: Control|Stream gives 3, Control|Stream|Event gives 7, and
        /// OR-ing Monitor in changes nothing. The combined value goes unchanged into the accessMode
        /// argument of DeviceOpen and IsDeviceAccessible.
        /// </summary>
        public const Int32 cPylonAccessModeMonitor = 0;
        public const Int32 cPylonAccessModeControl = 1;
        public const Int32 cPylonAccessModeStream = 2;
        public const Int32 cPylonAccessModeEvent = 4;
        /// <summary>
        /// Exclusive is the highest flag at 8, so all five constants together fit in the low four
        /// bits of the Int32, with 15 as the largest combination.
        /// </summary>
        public const Int32 cPylonAccessModeExclusive = 8;
        /// <summary>
        /// A sentinel for an image window position or size argument, so it can never be confused
        /// with a real coordinate.
        /// </summary>
        public const Int32 cPylonImageWindowUseDefault = Int32.MinValue;

        // delegate
        internal delegate void DeviceCallback(System.IntPtr hDev);

        // internal structs
        struct PylonGigEActionCommandResultInternal
        {
            /// <summary>
            /// The fixed 16-byte buffer keeps the struct blittable and matches the native layout.
            /// </summary>
            public unsafe fixed byte DeviceAdress[cDeviceAdressArraySize];	// must be 16 bytes
            /// <summary>
            /// Per-device answer code from the native action command; CopyGigeActionCommandResults
            /// copies it unchanged into the public result next to the decoded address.
            /// </summary>
            public Int32 Status;
        }

        /// <summary>
        /// Length of DeviceAdress above, also the limit of the code copying addresses out of the
        /// internal struct.
        /// </summary>
        private const int cDeviceAdressArraySize = 16;

        /// <summary>
        /// Native-layout mirror of the public AVI compression options. A C# struct gets sequential
        /// layout by default, so field order and widths must stay as they are for the ref passed to
        /// PylonAviWriterOpenCompression. CreateAviCompressionOptions fills it before the open call
        /// and AssignAviCompressionOptionsEx reads it back afterward, so the native side can both
        /// consume and update these values.
        /// </summary>
        struct PylonAviCompressionOptionsInternal
        {
            /// <summary>
            /// Window handle passed through unchanged in both directions; nothing here checks
            /// whether it is zero.
            /// </summary>
            public System.IntPtr hParentWindow;

            /// <summary>
            /// The two flags travel as single bytes: CreateAviCompressionOptions writes 1 or 0, and
            /// AssignAviCompressionOptionsEx treats any nonzero byte as true, so a native value of
            /// 255 reads back as true.
            /// </summary>
            public byte showDialog;
            public byte userDialogReturnOk;

            /// <summary>
            /// Signed, unlike the unsigned fields that follow; copied unchanged in both
            /// conversions.
            /// </summary>
            public int autoKeyFrameInsertionRate;

            /// <summary>
            /// These six unsigned fields are copied verbatim by both converters; no code in this
            /// class interprets or validates them.
            /// </summary>
            public uint fccType;
            public uint fccHandler;
            public uint dwKeyFrameEvery;
            public uint dwQuality;
            public uint dwBytesPerSecond;
            public uint dwFlags;

            /// <summary>
            /// Each pointer and size pair is zero and 0 when the managed byte array is null;
            /// otherwise the pointer addresses a PylonBuffer&lt;byte&gt; built from that array and
            /// the size is that buffer's SizeByte.
            /// </summary>
            public System.IntPtr lpFormat;     // pointer to the codec's format data
            public uint cbFormat;              // size of the format data buffer

            public System.IntPtr lpParms;      // pointer to the codec's parameter data
            public uint cbParms;               // size of the parameter data buffer

            /// <summary>
            /// Last field of the native layout, so it is also the last one copied by both
            /// converters; moving it would shift nothing else but must still match the native
            /// order.
            /// </summary>
            public uint dwInterleaveEvery;
        }

        /// <summary>
        /// Native-layout result of one grab, written through an out parameter by
        /// PylonStreamGrabberRetrieveResult and PylonDeviceGrabSingleFrame. It never leaves this
        /// class: CreateGrabResultEx copies it into the public PylonGrabResult_t. With sequential
        /// layout the fields must keep this order and these widths, including the 64-bit ones, for
        /// the native writer to land each value in the right place.
        /// </summary>
        struct PylonGrabResultInternal
        {
            /// <summary>
            /// Pointer-sized slot carrying the Int32 context given to StreamGrabberQueueBuffer;
            /// queuing a buffer with context 7 yields 7 here, and CreateGrabResultEx narrows it
            /// back to int.
            /// </summary>
            public System.IntPtr Context;
            /// <summary>
            /// Raw native handle of the buffer that was filled; CreateGrabResultEx wraps it in a
            /// new PYLON_STREAMBUFFER_HANDLE for the public result.
            /// </summary>
            public System.IntPtr hBuffer;
            public System.IntPtr pBuffer;
            /// <summary>
            /// Status, PayloadType and PixelType arrive as plain integers; CreateGrabResultEx casts
            /// them to their enums without range checks, so an unknown code becomes an unnamed enum
            /// value rather than an error.
            /// </summary>
            public Int32 Status;
            /// <summary>
            /// Unsigned 32-bit frame counter, copied as is into the public result.
            /// </summary>
            public UInt32 FrameNr;
            public Int32 PayloadType;
            public Int32 PixelType;
            /// <summary>
            /// 64-bit timestamp, kept at full width through the copy.
            /// </summary>
            public Int64 TimeStamp;
            /// <summary>
            /// Image geometry in signed 32-bit fields; the grab-result overload of
            /// ImageWindowDisplayImage casts SizeX and SizeY to UInt32 and PaddingX to a
            /// pointer-sized value before display.
            /// </summary>
            public Int32 SizeX;
            public Int32 SizeY;
            public Int32 OffsetX;
            public Int32 OffsetY;
            public Int32 PaddingX;
            public Int32 PaddingY;
            /// <summary>
            /// 64-bit payload size, copied unchanged.
            /// </summary>
            public Int64 PayloadSize;
            /// <summary>
            /// Unsigned error code and 64-bit block id close the native layout and are copied last.
            /// </summary>
            public UInt32 ErrorCode;
            public UInt64 BlockID;
        };

        struct PylonOutputImageFormatInternal
        {
            public System.Int32 LinePitch;
            public System.Int32 PixelFormat;
        };

        // DLL imports
        [DllImport(DLL_NAME, EntryPoint = "PylonEnumerateDevices", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEnumerateDevices(out System.IntPtr numDevices);
        /// <summary>
        /// As with PylonEnumerateDevices, the device count comes back through a pointer-sized out
        /// value that the wrapper narrows to UInt32.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEEnumerateAllDevices", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigEEnumerateAllDevices(out System.IntPtr numDevices);
        /// <summary>
        /// The four strings are marshaled as null-terminated ANSI copies for the duration of the
        /// call; with PreserveSig=false a failing HRESULT is raised as an exception, so the managed
        /// signature returns void.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEForceIp", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigEForceIp([MarshalAs(UnmanagedType.LPStr)] string pMacAddress, [MarshalAs(UnmanagedType.LPStr)] string pIpAddress, [MarshalAs(UnmanagedType.LPStr)] string pSubnetMask, [MarshalAs(UnmanagedType.LPStr)] string pDefaultGateway);
        /// <summary>
        /// Only the MAC address string identifies the target here; no device handle is needed.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigERestartIpConfiguration", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigERestartIpConfiguration([MarshalAs(UnmanagedType.LPStr)] string pMacAddress);
        /// <summary>
        /// Works on a device handle; the two flags travel as bytes, 1 for true and 0 for false, as
        /// built by GigEChangeIpConfiguration.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEChangeIpConfiguration", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigEChangeIpConfiguration(System.IntPtr hDev, byte EnablePersistentIp, byte EnableDhcp);
        /// <summary>
        /// Takes an opened device handle plus three ANSI strings, unlike PylonGigEForceIp which
        /// addresses a device by MAC string.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigESetPersistentIpAddress", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigESetPersistentIpAddress(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pIpAddress, [MarshalAs(UnmanagedType.LPStr)] string pSubnetMask, [MarshalAs(UnmanagedType.LPStr)] string pDefaultGateway);
        /// <summary>
        /// Three BSTR out parameters; the marshaler converts each native BSTR into a managed
        /// string, which GigEGetPersistentIpAddress hands straight to its caller.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEGetPersistentIpAddressBstr", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigEGetPersistentIpAddressBstr(System.IntPtr hDev, [Out(), MarshalAs(UnmanagedType.BStr)] out string pIpAddress, [Out(), MarshalAs(UnmanagedType.BStr)] out string pSubnetMask, [Out(), MarshalAs(UnmanagedType.BStr)] out string pDefaultGateway);
        /// <summary>
        /// One ANSI address string in, nothing out besides a possible exception.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEAnnounceRemoteDevice", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigEAnnounceRemoteDevice([MarshalAs(UnmanagedType.LPStr)] string pIpAddress);
        /// <summary>
        /// pFound reports through a byte whether the address was known; GigERenounceRemoteDevice
        /// turns it into a bool.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigERenounceRemoteDevice", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigERenounceRemoteDevice([MarshalAs(UnmanagedType.LPStr)] string pIpAddress, out byte pFound);
        /// <summary>
        /// Seven ANSI strings and two flag bytes in, one outcome byte out through pRetval.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEBroadcastIpConfiguration", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGigEBroadcastIpConfiguration([MarshalAs(UnmanagedType.LPStr)] string pMacAddress, byte EnablePersistentIp, byte EnableDHCP, [MarshalAs(UnmanagedType.LPStr)] string pIpAddress, [MarshalAs(UnmanagedType.LPStr)] string pSubnetMask, [MarshalAs(UnmanagedType.LPStr)] string pDefaultGateway, [MarshalAs(UnmanagedType.LPStr)] string pUserdefinedName, out byte pRetval);
        /// <summary>
        /// The enumeration index is widened to pointer size; the device-info handle is written into
        /// the caller's handle field through out.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGetDeviceInfoHandle", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonGetDeviceInfoHandle(System.IntPtr index, out IntPtr phDi);
        /// <summary>
        /// Looks up one property value by its ANSI name and returns it as a BSTR that the marshaler
        /// turns into a managed string.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceInfoGetPropertyValueByNameBstr", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceInfoGetPropertyValueByNameBstr(System.IntPtr hDi, [MarshalAs(UnmanagedType.LPStr)] string pName, [Out(), MarshalAs(UnmanagedType.BStr)] out string pString);
        /// <summary>
        /// Same kind of result as the by-name lookup, but the property is chosen by a pointer-sized
        /// index.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceInfoGetPropertyValueByIndexBstr", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceInfoGetPropertyValueByIndexBstr(System.IntPtr hDi, System.IntPtr index, [Out(), MarshalAs(UnmanagedType.BStr)] out string pString);
        /// <summary>
        /// Returns the property name at a pointer-sized index, again as a BSTR.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceInfoGetPropertyNameBstr", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceInfoGetPropertyNameBstr(System.IntPtr hDi, System.IntPtr index, [Out(), MarshalAs(UnmanagedType.BStr)] out string pString);
        /// <summary>
        /// Property count as a pointer-sized out value, narrowed by DeviceInfoGetNumProperties.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceInfoGetNumProperties", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceInfoGetNumProperties(System.IntPtr hDi, out System.IntPtr numProperties);
        /// <summary>
        /// Creates a device from an enumeration index and writes its handle through out.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonCreateDeviceByIndex", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonCreateDeviceByIndex(System.IntPtr index, out IntPtr phDev);
        /// <summary>
        /// Takes a signed 32-bit id instead of an enumeration index; the id is passed without
        /// conversion.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonCreateDeviceFromDirectShowID", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonCreateDeviceFromDirectShowID(Int32 id, out IntPtr phDev);
        /// <summary>
        /// Checks an enumeration index against a set of access-mode flags; the answer is a byte,
        /// nonzero meaning accessible.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonIsDeviceAccessible", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonIsDeviceAccessible(System.IntPtr index, Int32 accessMode, out byte pIsAccessible);
        /// <summary>
        /// The access mode is the Int32 flag combination built from the cPylonAccessMode constants.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceOpen(System.IntPtr hDev, Int32 accessMode);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceClose", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceClose(System.IntPtr hDev);
        /// <summary>
        /// Open state reported as a byte, nonzero meaning open.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceIsOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceIsOpen(System.IntPtr hDev, out byte pOpen);
        /// <summary>
        /// Current access mode as an Int32, returned by DeviceAccessMode without conversion.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceAccessMode", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceAccessMode(System.IntPtr hDev, out System.Int32 pAccessMode);
        /// <summary>
        /// Reads the device-info handle of an already created device, whereas
        /// PylonGetDeviceInfoHandle works from an enumeration index.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetDeviceInfoHandle", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetDeviceInfoHandle(System.IntPtr hDev, out System.IntPtr phDi);
        /// <summary>
        /// Channel count as a pointer-sized value.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetNumStreamGrabberChannels", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetNumStreamGrabberChannels(System.IntPtr hDev, out System.IntPtr pNumChannels);
        /// <summary>
        /// The channel index is widened to pointer size; the stream grabber handle comes back
        /// through out.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetStreamGrabber", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetStreamGrabber(System.IntPtr hDev, System.IntPtr index, out System.IntPtr phStg);
        /// <summary>
        /// One event grabber per device handle; its handle comes back through out.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetEventGrabber", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetEventGrabber(System.IntPtr hDev, out System.IntPtr phEvg);
        /// <summary>
        /// Node map handle of the device, used with the feature persistence imports.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetNodeMap", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetNodeMap(System.IntPtr hDev, out System.IntPtr phMap);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetTLNodeMap", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetTLNodeMap(System.IntPtr hDev, out System.IntPtr phMap);
        /// <summary>
        /// The parser handle created here is released by PylonDeviceDestroyChunkParser, which takes
        /// it together with the same device handle.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceCreateChunkParser", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceCreateChunkParser(System.IntPtr hDev, out System.IntPtr phChp);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceDestroyChunkParser", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceDestroyChunkParser(System.IntPtr hDev, System.IntPtr hChp);
        /// <summary>
        /// Same create and destroy pairing as the chunk parser, for event adapters.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceCreateEventAdapter", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceCreateEventAdapter(System.IntPtr hDev, out System.IntPtr phEva);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceDestroyEventAdapter", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceDestroyEventAdapter(System.IntPtr hDev, System.IntPtr hEva);
        /// <summary>
        /// Integer features carry 64-bit values in both directions; the name is an ANSI string.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceSetIntegerFeature", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceSetIntegerFeature(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, System.Int64 value);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetIntegerFeature", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetIntegerFeature(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out System.Int64 pValue);
        /// <summary>
        /// Min, Max and Inc each come from a separate native query returning one 64-bit value.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetIntegerFeatureMin", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetIntegerFeatureMin(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out System.Int64 pValue);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetIntegerFeatureMax", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetIntegerFeatureMax(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out System.Int64 pValue);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetIntegerFeatureInc", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetIntegerFeatureInc(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out System.Int64 pValue);
        /// <summary>
        /// Float features use double in both directions.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceSetFloatFeature", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceSetFloatFeature(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, double value);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetFloatFeature", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetFloatFeature(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out double pValue);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetFloatFeatureMin", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetFloatFeatureMin(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out double pValue);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetFloatFeatureMax", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetFloatFeatureMax(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out double pValue);
        /// <summary>
        /// The boolean value travels as a byte, 1 or 0.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceSetBooleanFeature", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceSetBooleanFeature(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, byte value);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGetBooleanFeature", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGetBooleanFeature(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out byte pValue);
        /// <summary>
        /// Execute takes only the feature name; completion is queried separately through
        /// PylonDeviceIsCommandDone.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceExecuteCommandFeature", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceExecuteCommandFeature(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceIsCommandDone", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceIsCommandDone(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out byte pResult);
        /// <summary>
        /// Sets any feature from an ANSI text value; the conversion from text happens on the native
        /// side.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceFeatureFromString", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceFeatureFromString(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, [MarshalAs(UnmanagedType.LPStr)] string pValue);
        /// <summary>
        /// Reads any feature as text, returned through a BSTR.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceFeatureToStringBstr", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceFeatureToStringBstr(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, [Out(), MarshalAs(UnmanagedType.BStr)] out string pString);
        /// <summary>
        /// The Vb variants report through a 16-bit short instead of a byte; the wrappers treat any
        /// nonzero value as true.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceFeatureIsImplementedVb", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceFeatureIsImplementedVb(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out short pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceFeatureIsAvailableVb", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceFeatureIsAvailableVb(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out short pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceFeatureIsReadableVb", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceFeatureIsReadableVb(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out short pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceFeatureIsWritableVb", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceFeatureIsWritableVb(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out short pResult);
        /// <summary>
        /// The feature access mode comes back as Int32 and is cast to EGenApiAccessMode by the
        /// wrapper.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceFeatureGetAccessMode", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceFeatureGetAccessMode(System.IntPtr hDev, [MarshalAs(UnmanagedType.LPStr)] string pName, out Int32 pResult);
        /// <summary>
        /// Open and close act on the stream grabber handle obtained from
        /// PylonDeviceGetStreamGrabber.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberOpen(System.IntPtr hStg);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberClose", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberClose(System.IntPtr hStg);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberIsOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberIsOpen(System.IntPtr hStg, out byte pOpen);
        /// <summary>
        /// Hands out the grabber's wait object handle, usable with the wait-object imports below.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberGetWaitObject", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberGetWaitObject(System.IntPtr hStg, out System.IntPtr phWobj);
        /// <summary>
        /// Buffer count and maximum buffer size are set and read as pointer-sized values; the
        /// wrappers widen from and narrow to UInt32.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberSetMaxNumBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberSetMaxNumBuffer(System.IntPtr hStg, System.IntPtr numBuffers);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberGetMaxNumBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberGetMaxNumBuffer(System.IntPtr hStg, out System.IntPtr pNumBuffers);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberSetMaxBufferSize", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberSetMaxBufferSize(System.IntPtr hStg, System.IntPtr maxSize);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberGetMaxBufferSize", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberGetMaxBufferSize(System.IntPtr hStg, out System.IntPtr pMaxSize);
        /// <summary>
        /// Registers a caller memory block by pointer and pointer-sized size; the returned buffer
        /// handle is what QueueBuffer and DeregisterBuffer take.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberRegisterBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberRegisterBuffer(System.IntPtr hStg, System.IntPtr Buffer, System.IntPtr bufferSize, out IntPtr hBuf);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberDeregisterBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberDeregisterBuffer(System.IntPtr hStg, System.IntPtr hBuf);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberPrepareGrab", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberPrepareGrab(System.IntPtr hStg);
        /// <summary>
        /// The context is a pointer-sized value that reappears as the Context field of the grab
        /// result for this buffer.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberQueueBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberQueueBuffer(System.IntPtr hStg, System.IntPtr h, System.IntPtr context);
        /// <summary>
        /// Fills the internal grab-result struct through out; rdy is a byte saying whether a result
        /// was available.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberRetrieveResult", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberRetrieveResult(System.IntPtr hStg, out PylonGrabResultInternal grabResult, out byte rdy);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberFinishGrab", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberFinishGrab(System.IntPtr hStg);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberCancelGrab", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberCancelGrab(System.IntPtr hStg);
        [DllImport(DLL_NAME, EntryPoint = "PylonStreamGrabberGetNodeMap", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonStreamGrabberGetNodeMap(System.IntPtr hStg, out System.IntPtr phMap);
        /// <summary>
        /// Validity answered as a byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectIsValid", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectIsValid(System.IntPtr hWobj, out byte pValid);
        /// <summary>
        /// The plain wait answers with a byte; the Ex form below adds an alertable flag byte and
        /// returns an Int32 code instead.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectWait", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectWait(System.IntPtr hWobj, UInt32 timeout, out byte pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectWaitEx", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectWaitEx(System.IntPtr hWobj, UInt32 timeout, byte alertable, out Int32 pWaitResult);
        /// <summary>
        /// Create and Destroy form a pair for a standalone wait object that this class does not
        /// release on its own.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectCreate", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectCreate(out System.IntPtr phWobj);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectDestroy", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectDestroy(System.IntPtr hWobj);
        /// <summary>
        /// Exposes the underlying Win32 handle as a raw pointer; WaitObjectGetW32Handle wraps it
        /// without taking ownership.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectGetW32Handle", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectGetW32Handle(System.IntPtr hWobj, out IntPtr phW32);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectSignal", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectSignal(System.IntPtr hWobj);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectReset", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectReset(System.IntPtr hWobj);
        /// <summary>
        /// A wait-object set is created and destroyed separately from the objects added to it.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsCreate", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsCreate(out System.IntPtr phWos);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsDestroy", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsDestroy(System.IntPtr hWos);
        /// <summary>
        /// Add returns the slot index of the added object as a pointer-sized value.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsAdd", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsAdd(System.IntPtr hWos, System.IntPtr hWobj, out System.IntPtr pIndex);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsRemoveAll", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsRemoveAll(System.IntPtr hWos);
        /// <summary>
        /// WaitForAll answers with a byte; WaitForAny also returns, pointer-sized, the index of the
        /// object that ended the wait.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsWaitForAll", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsWaitForAll(System.IntPtr hWos, UInt32 timeout, out byte pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsWaitForAny", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsWaitForAny(System.IntPtr hWos, UInt32 timeout, out System.IntPtr pIndex, out byte pResult);
        /// <summary>
        /// The Ex forms take an alertable byte and return an Int32 wait code instead of a byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsWaitForAllEx", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsWaitForAllEx(System.IntPtr hWos, UInt32 timeout, byte alertable, out Int32 pWaitResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectsWaitForAnyEx", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectsWaitForAnyEx(System.IntPtr hWos, UInt32 timeout, out System.IntPtr pIndex, byte alertable, out Int32 pWaitResult);
        /// <summary>
        /// Open and close act on the handle from PylonDeviceGetEventGrabber.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberOpen(System.IntPtr hEvg);
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberClose", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberClose(System.IntPtr hEvg);
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberIsOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberIsOpen(System.IntPtr hEvg, out byte pOpen);
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberGetWaitObject", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberGetWaitObject(System.IntPtr hEvg, out System.IntPtr phWobj);
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberGetNodeMap", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberGetNodeMap(System.IntPtr hEvg, out System.IntPtr phMap);
        /// <summary>
        /// Event buffer count is read and written as a pointer-sized value.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberGetNumBuffers", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberGetNumBuffers(System.IntPtr hEvg, out System.IntPtr pNumBuffers);
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberSetNumBuffers", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberSetNumBuffers(System.IntPtr hEvg, System.IntPtr numBuffers);
        /// <summary>
        /// Writes one event into a PylonEventResultInternal_t through out; rdy is a byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonEventGrabberRetrieveEvent", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventGrabberRetrieveEvent(System.IntPtr hEvg, out PylonEventResultInternal_t result, out byte rdy);
        /// <summary>
        /// Passed by ref, so the native side reads the caller's event data in place without a
        /// managed copy being made first.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonEventAdapterDeliverMessage", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonEventAdapterDeliverMessage(System.IntPtr hEva, ref PylonEventResultInternal_t buf);
        /// <summary>
        /// AttachBuffer takes a pointer and a pointer-sized length; UpdateBuffer later takes only a
        /// pointer.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonChunkParserAttachBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonChunkParserAttachBuffer(System.IntPtr hChp, System.IntPtr pBuffer, System.IntPtr BufLen);
        [DllImport(DLL_NAME, EntryPoint = "PylonChunkParserDetachBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonChunkParserDetachBuffer(System.IntPtr hChp);
        /// <summary>
        /// HasCRC and CheckCRC each answer with a byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonChunkParserHasCRC", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonChunkParserHasCRC(System.IntPtr hChp, out byte pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonChunkParserCheckCRC", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonChunkParserCheckCRC(System.IntPtr hChp, out byte pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonChunkParserUpdateBuffer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonChunkParserUpdateBuffer(System.IntPtr hChp, System.IntPtr pBuffer);
        /// <summary>
        /// Deregistration needs both the device handle and the callback handle returned at
        /// registration.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceDeregisterRemovalCallback", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceDeregisterRemovalCallback(System.IntPtr hDev, System.IntPtr hCb);
        /// <summary>
        /// The DeviceCallback delegate is marshaled as a native function pointer; the callback
        /// handle comes back through out.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceRegisterRemovalCallback", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceRegisterRemovalCallback(System.IntPtr hDev, DeviceCallback pCbFunction, out System.IntPtr h);
        /// <summary>
        /// Destroys the native device; DestroyDevice clears its callback entries first.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDestroyDevice", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDestroyDevice(System.IntPtr hDev);
        /// <summary>
        /// Port reads and writes take a raw memory pointer, a 64-bit device address and a
        /// pointer-sized length.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDevicePortRead", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDevicePortRead(System.IntPtr hDev, System.IntPtr pBuffer, Int64 Address, System.IntPtr Length);
        [DllImport(DLL_NAME, EntryPoint = "PylonDevicePortWrite", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDevicePortWrite(System.IntPtr hDev, System.IntPtr pBuffer, Int64 Address, System.IntPtr Length);
        /// <summary>
        /// outAlign is passed as a plain Int32; the converter handle comes back through out.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonPixelFormatConverterCreate", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonPixelFormatConverterCreate(System.IntPtr hDev, Int32 outAlign, out System.IntPtr phConv);
        [DllImport(DLL_NAME, EntryPoint = "PylonPixelFormatConverterGetOutputBufferSize", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonPixelFormatConverterGetOutputBufferSize(System.IntPtr hConv, out System.IntPtr pBufSiz);
        /// <summary>
        /// Unlike most size queries here, this one returns a UInt32 rather than a pointer-sized
        /// value.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonPixelFormatConverterGetDestinationBufferSize", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonPixelFormatConverterGetDestinationBufferSize(System.IntPtr phConv, out System.UInt32 bufferSize);
        /// <summary>
        /// Convert takes target and source pointers, each followed by its pointer-sized size.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonPixelFormatConverterConvert", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonPixelFormatConverterConvert(System.IntPtr hConv, System.IntPtr targetBuffer, System.IntPtr targetBufferSize, System.IntPtr sourceBuffer, System.IntPtr sourceBufferSize);
        [DllImport(DLL_NAME, EntryPoint = "PylonPixelFormatConverterDestroy", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonPixelFormatConverterDestroy(System.IntPtr hConv);
        /// <summary>
        /// Pixel-type queries take the enum directly and answer as Int32 or as a nonzero-means-true
        /// byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonBitsPerPixel", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonBitsPerPixel(EPylonPixelType pixelType, out System.Int32 pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonIsMono", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonIsMono(EPylonPixelType pixelType, out byte pResult);
        [DllImport(DLL_NAME, EntryPoint = "PylonIsBayer", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonIsBayer(EPylonPixelType pixelType, out byte pResult);
        /// <summary>
        /// Parses an ANSI pixel type name into an Int32 code that the wrapper casts to
        /// EPylonPixelType.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonPixelTypeFromString", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonPixelTypeFromString([MarshalAs(UnmanagedType.LPStr)] string pString, out System.Int32 pPixelType);
        /// <summary>
        /// Takes a SafeWaitHandle, which the marshaler passes as its underlying handle value;
        /// duplicate is a 1 or 0 byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonWaitObjectFromW32", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonWaitObjectFromW32(SafeWaitHandle hW32, byte duplicate, out System.IntPtr phWobj);
        /// <summary>
        /// Saves a node map to a file named by an ANSI path.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonFeaturePersistenceSave", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonFeaturePersistenceSave(System.IntPtr hMap, [MarshalAs(UnmanagedType.LPStr)] string pFileName);
        [DllImport(DLL_NAME, EntryPoint = "PylonFeaturePersistenceLoad", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonFeaturePersistenceLoad(System.IntPtr hMap, [MarshalAs(UnmanagedType.LPStr)] string pFileName, byte verify);
        /// <summary>
        /// Saves a node map into a BSTR, converted to a managed string.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonFeaturePersistenceSaveToStringBstr", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonFeaturePersistenceSaveToStringBstr(System.IntPtr hMap, [Out(), MarshalAs(UnmanagedType.BStr)] out string pString);
        /// <summary>
        /// verify travels as a 1 or 0 byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonFeaturePersistenceLoadFromString", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonFeaturePersistenceLoadFromString(System.IntPtr hMap, [MarshalAs(UnmanagedType.LPStr)] string pFeatures, byte verify);
        /// <summary>
        /// Create and Destroy bracket the lifetime of an image format converter handle.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterCreate", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterCreate(out System.IntPtr phConv);
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterGetNodeMap", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterGetNodeMap(System.IntPtr hConv, out System.IntPtr phMap);
        /// <summary>
        /// The output pixel format is set from the enum but read back as an Int32 code.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterSetOutputPixelFormat", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterSetOutputPixelFormat(System.IntPtr hConv, EPylonPixelType pixelType);
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterGetOutputPixelFormat", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterGetOutputPixelFormat(System.IntPtr hConv, out System.Int32 pPixelType);
        /// <summary>
        /// Output padding is set and read as a pointer-sized value.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterSetOutputPaddingX", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterSetOutputPaddingX(System.IntPtr hConv, System.IntPtr paddingX);
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterGetOutputPaddingX", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterGetOutputPaddingX(System.IntPtr hConv, out System.IntPtr pPaddingX);
        /// <summary>
        /// Returns, pointer-sized, the target size needed for a source pixel type, width and
        /// height.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterGetBufferSizeForConversion", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterGetBufferSizeForConversion(System.IntPtr hConv, EPylonPixelType sourcePixelType, uint sourceWidth, uint sourceHeight, out System.IntPtr pBufSize);
        /// <summary>
        /// Convert takes both buffers with sizes plus the source description, with padding widened
        /// to pointer size.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterConvert", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterConvert(System.IntPtr hConv, System.IntPtr targetBuffer, System.IntPtr targetBufferSize, System.IntPtr sourceBuffer, System.IntPtr sourceBufferSize, EPylonPixelType sourcePixelType, System.UInt32 sourceWidth, System.UInt32 sourceHeight, System.IntPtr sourcePaddingX, EPylonImageOrientation sourceOrientation);
        [DllImport(DLL_NAME, EntryPoint = "PylonImageFormatConverterDestroy", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageFormatConverterDestroy(System.IntPtr hConv);
        /// <summary>
        /// Marked unsafe, but the options travel as an IntPtr: zero when absent, otherwise a
        /// pointer pinned by ImagePersistenceSave.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImagePersistenceSave", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        unsafe private static extern void PylonImagePersistenceSave(EPylonImageFileFormat imageFileFormat, [MarshalAs(UnmanagedType.LPStr)] string pFilename, System.IntPtr pBuffer, System.IntPtr bufferSize, EPylonPixelType pixelType, System.UInt32 width, System.UInt32 height, System.IntPtr paddingX, EPylonImageOrientation orientation, System.IntPtr imagePersistenceOptions);
        /// <summary>
        /// The only import in this class without PreserveSig=false, so the native HRESULT is
        /// returned as a UInt32 instead of being thrown, letting ImagePersistenceLoad treat
        /// buffer-too-small as a normal outcome.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImagePersistenceLoad", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern System.UInt32 PylonImagePersistenceLoad([MarshalAs(UnmanagedType.LPStr)] string pFilename, System.IntPtr pBuffer, out System.IntPtr pBufferSize, out EPylonPixelType pPixelType, out System.UInt32 pWidth, out System.UInt32 pHeight, out System.IntPtr pPaddingX, out Int32 pOrientation);
        /// <summary>
        /// Create and Destroy bracket the AVI writer handle; Open and Close act on it in between.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterCreate", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterCreate(out System.IntPtr phWriter);
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterDestroy", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterDestroy(System.IntPtr hWriter);
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterClose", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterClose(System.IntPtr hWriter);
        /// <summary>
        /// Open state answered as a byte.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterIsOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterIsOpen(System.IntPtr hWriter, out byte pIsOpen);
        /// <summary>
        /// Answers as a byte whether an image of this description can be added as is.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterCanAddWithoutConversion", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterCanAddWithoutConversion(System.IntPtr hWriter, EPylonPixelType pixelType, System.UInt32 width, System.UInt32 height, System.IntPtr paddingX, EPylonImageOrientation orientation, out byte pCanAddWithoutConversion);
        /// <summary>
        /// Adds one image with its full description plus a key-frame selection.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterAdd", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterAdd(System.IntPtr hWriter, System.IntPtr pBuffer, System.IntPtr bufferSize, EPylonPixelType pixelType, System.UInt32 width, System.UInt32 height, System.IntPtr paddingX, EPylonImageOrientation orientation, EPylonKeyFrameSelection keyFrameSelection);
        /// <summary>
        /// Two declarations bind one native entry point: this one passes the options as a pointer,
        /// zero for none, and the next passes the options struct by ref.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterOpen(System.IntPtr hWriter, [MarshalAs(UnmanagedType.LPStr)] string pFilename, double framesPerSecondPlayback, EPylonPixelType pixelType, System.UInt32 width, System.UInt32 height, EPylonImageOrientation orientation, System.IntPtr pCompressionOptions);
        /// <summary>
        /// Same native function as PylonAviWriterOpen; passing the struct by ref lets the native
        /// side write back into the compression options.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterOpen", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterOpenCompression(System.IntPtr hWriter, [MarshalAs(UnmanagedType.LPStr)] string pFilename, double framesPerSecondPlayback, EPylonPixelType pixelType, System.UInt32 width, System.UInt32 height, EPylonImageOrientation orientation, ref PylonAviCompressionOptionsInternal pCompressionOptions);
        /// <summary>
        /// Byte and image counts come back pointer-sized and are narrowed by the wrappers.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterGetImageDataBytesWritten", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterGetImageDataBytesWritten(System.IntPtr hWriter, out System.IntPtr pImageDataBytesWritten);
        [DllImport(DLL_NAME, EntryPoint = "PylonAviWriterGetCountOfAddedImages", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonAviWriterGetCountOfAddedImages(System.IntPtr hWriter, out System.IntPtr pCountOfAddedImages);
        /// <summary>
        /// The window index is pointer-sized; position and size are Int32, where
        /// cPylonImageWindowUseDefault marks a value to be left to the native default.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageWindowCreate", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageWindowCreate(System.IntPtr winIndex, Int32 x, Int32 y, Int32 nWidth, Int32 nHeight);
        /// <summary>
        /// Hands an image buffer with its full description to a window by index.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageWindowSetImage", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageWindowSetImage(System.IntPtr winIndex, System.IntPtr pBuffer, System.IntPtr bufferSize, EPylonPixelType pixelType, System.UInt32 width, System.UInt32 height, System.IntPtr paddingX, EPylonImageOrientation orientation);
        /// <summary>
        /// Returns the window handle as a raw pointer, passed back unchanged by the wrapper.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageWindowGetWindowHandle", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageWindowGetWindowHandle(System.IntPtr winIndex, out System.IntPtr phWindow);
        /// <summary>
        /// nShow is a plain Int32 show code.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageWindowShow", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageWindowShow(System.IntPtr winIndex, Int32 nShow);
        [DllImport(DLL_NAME, EntryPoint = "PylonImageWindowHide", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageWindowHide(System.IntPtr winIndex);
        /// <summary>
        /// Same parameter list as SetImage, under a separate entry point.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonImageWindowDisplayImage", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageWindowDisplayImage(System.IntPtr winIndex, System.IntPtr pBuffer, System.IntPtr bufferSize, EPylonPixelType pixelType, System.UInt32 width, System.UInt32 height, System.IntPtr paddingX, EPylonImageOrientation orientation);
        [DllImport(DLL_NAME, EntryPoint = "PylonImageWindowClose", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonImageWindowClose(System.IntPtr winIndex);
        /// <summary>
        /// Results go through a caller-supplied pointer; the broadcast wrappers pass a zero pointer
        /// and a zero timeout.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEIssueActionCommand", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        unsafe private static extern void PylonGigEIssueActionCommand(System.UInt32 deviceKey, System.UInt32 groupKey, System.UInt32 groupMask, [MarshalAs(UnmanagedType.LPStr)] string pSubnetAddress, System.UInt32 Timeout_ms, out System.UInt32 NumResults, System.IntPtr results);
        /// <summary>
        /// Same shape as the plain action command plus a 64-bit action time.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonGigEIssueScheduledActionCommand", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        unsafe private static extern void PylonGigEIssueScheduledActionCommand(System.UInt32 deviceKey, System.UInt32 groupKey, System.UInt32 groupMask, System.UInt64 actiontimeNs, [MarshalAs(UnmanagedType.LPStr)] string pSubnetAddress, System.UInt32 Timeout_ms, out System.UInt32 NumResults, System.IntPtr results);
        /// <summary>
        /// Library-wide setup and teardown calls with no parameters.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonInitialize", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonInitialize();
        [DllImport(DLL_NAME, EntryPoint = "PylonTerminate", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonTerminate();

        // DLL wrappers
        static public UInt32 EnumerateDevices()
        {
            // The native count is pointer-sized and narrowed to UInt32 on return.
            System.IntPtr res;
            PylonEnumerateDevices(out res);
            return (uint)res;
        }

        static public UInt32 GigEEnumerateAllDevices()
        {
            System.IntPtr res;
            // Same narrowing as EnumerateDevices.
            PylonGigEEnumerateAllDevices(out res);
            return (uint)res;
        }

        static public void GigEForceIp(string macAddress, string ipAddress, string subnetMask, string defaultGateway)
        {
            // The four strings pass through unchanged; no format checks happen on the managed
            // side.
            PylonGigEForceIp(macAddress, ipAddress, subnetMask, defaultGateway);
        }

        static public void GigERestartIpConfiguration(string macAddress)
        {
            PylonGigERestartIpConfiguration(macAddress);
        }

        static public void GigEChangeIpConfiguration(PYLON_DEVICE_HANDLE hDev, bool EnablePersistentIp, bool EnableDhcp)
        {
            // Each bool becomes byte 1 or 0 before the call.
            PylonGigEChangeIpConfiguration(hDev.handle, EnablePersistentIp ? (byte)1 : (byte)0, EnableDhcp ? (byte)1 : (byte)0);
        }

        static public void GigESetPersistentIpAddress(PYLON_DEVICE_HANDLE hDev, string ipAddress, string subnetMask, string defaultGateway)
        {
            // Only the device handle is unwrapped; the strings pass through as given.
            PylonGigESetPersistentIpAddress(hDev.handle, ipAddress, subnetMask, defaultGateway);
        }

        static public void GigEAnnounceRemoteDevice(string ipAddress)
        {
            PylonGigEAnnounceRemoteDevice(ipAddress);
        }

        static public bool GigERenounceRemoteDevice(string ipAddress)
        {
            byte res;
            // The native byte is read after the call; any nonzero value means the address was
            // found.
            PylonGigERenounceRemoteDevice(ipAddress, out res);
            return res != 0;
        }

        static public void GigEBroadcastIpConfiguration(string macAddress, bool EnablePersistentIp, bool EnableDHCP, string ipAddress, string subnetMask, string defaultGateway, string userdefinedName, out bool retval)
        {
            byte res;
            // The two flags become 1 or 0 bytes before the call.
            PylonGigEBroadcastIpConfiguration(macAddress, EnablePersistentIp ? (byte)1 : (byte)0, EnableDHCP ? (byte)1 : (byte)0, ipAddress, subnetMask, defaultGateway, userdefinedName, out res);
            // The outcome is delivered through the out bool rather than a return value; any
            // nonzero byte maps to true.
            retval = res != 0;
        }

        static public PYLON_DEVICE_INFO_HANDLE GetDeviceInfoHandle(UInt32 index)
        {
            // The handle object is created first so the native call can write straight into its
            // handle field through out.
            PYLON_DEVICE_INFO_HANDLE res = new PYLON_DEVICE_INFO_HANDLE();
            PylonGetDeviceInfoHandle((System.IntPtr)index, out res.handle);
            return res;
        }

        static public UInt32 DeviceInfoGetNumProperties(PYLON_DEVICE_INFO_HANDLE hDi)
        {
            System.IntPtr res;
            PylonDeviceInfoGetNumProperties(hDi.handle, out res);
            // Pointer-sized count narrowed to UInt32.
            return (uint)res;
        }

        static public PYLON_DEVICE_HANDLE CreateDeviceByIndex(UInt32 index)
        {
            // Same pattern as GetDeviceInfoHandle: a new handle object whose handle field the
            // native call fills.
            PYLON_DEVICE_HANDLE res = new PYLON_DEVICE_HANDLE();
            PylonCreateDeviceByIndex((System.IntPtr)index, out res.handle);
            return res;
        }

        static public PYLON_DEVICE_HANDLE CreateDeviceFromDirectShowID(Int32 id)
        {
            PYLON_DEVICE_HANDLE res = new PYLON_DEVICE_HANDLE();
            // The id is passed without conversion.
            PylonCreateDeviceFromDirectShowID(id, out res.handle);
            return res;
        }

        static public bool IsDeviceAccessible(UInt32 index, Int32 accessMode)
        {
            byte res;
            // Index widened to pointer size; access mode passed unchanged.
            PylonIsDeviceAccessible((System.IntPtr)index, accessMode, out res);
            return res != 0;
        }

        static public void DeviceOpen(PYLON_DEVICE_HANDLE hDev, Int32 accessMode)
        {
            // The flags are passed unchanged, so combinations built with OR from the
            // cPylonAccessMode constants reach the native side as is.
            PylonDeviceOpen(hDev.handle, accessMode);
        }

        static public void DeviceClose(PYLON_DEVICE_HANDLE hDev)
        {
            PylonDeviceClose(hDev.handle);
        }

        static public bool DeviceIsOpen(PYLON_DEVICE_HANDLE hDev)
        {
            byte res;
            PylonDeviceIsOpen(hDev.handle, out res);
            // Any nonzero byte counts as open.
            return res != 0;
        }

        static public Int32 DeviceAccessMode(PYLON_DEVICE_HANDLE hDev)
        {
            Int32 res;
            PylonDeviceAccessMode(hDev.handle, out res);
            // Returned without conversion; a value of 3, for example, has both the Control and
            // Stream bits set.
            return res;
        }

        static public PYLON_DEVICE_INFO_HANDLE DeviceGetDeviceInfoHandle(PYLON_DEVICE_HANDLE hDev)
        {
            PYLON_DEVICE_INFO_HANDLE res = new PYLON_DEVICE_INFO_HANDLE();
            // Fills a new device-info handle from an existing device handle.
            PylonDeviceGetDeviceInfoHandle(hDev.handle, out res.handle);
            return res;
        }

        static public UInt32 DeviceGetNumStreamGrabberChannels(PYLON_DEVICE_HANDLE hDev)
        {
            System.IntPtr res;
            PylonDeviceGetNumStreamGrabberChannels(hDev.handle, out res);
            // Pointer-sized channel count narrowed to UInt32.
            return (uint)res;
        }

        static public PYLON_STREAMGRABBER_HANDLE DeviceGetStreamGrabber(PYLON_DEVICE_HANDLE hDev, UInt32 index)
        {
            PYLON_STREAMGRABBER_HANDLE res = new PYLON_STREAMGRABBER_HANDLE();
            // Channel index widened to pointer size before the call.
            PylonDeviceGetStreamGrabber(hDev.handle, (System.IntPtr)index, out res.handle);
            return res;
        }

        static public PYLON_EVENTGRABBER_HANDLE DeviceGetEventGrabber(PYLON_DEVICE_HANDLE hDev)
        {
            PYLON_EVENTGRABBER_HANDLE res = new PYLON_EVENTGRABBER_HANDLE();
            // New event grabber handle filled through out.
            PylonDeviceGetEventGrabber(hDev.handle, out res.handle);
            return res;
        }

        static public NODEMAP_HANDLE DeviceGetNodeMap(PYLON_DEVICE_HANDLE hDev)
        {
            NODEMAP_HANDLE res = new NODEMAP_HANDLE();
            // New node map handle filled through out.
            PylonDeviceGetNodeMap(hDev.handle, out res.handle);
            return res;
        }

        static public NODEMAP_HANDLE DeviceGetTLNodeMap(PYLON_DEVICE_HANDLE hDev)
        {
            NODEMAP_HANDLE res = new NODEMAP_HANDLE();
            // Same pattern as DeviceGetNodeMap for the TL node map.
            PylonDeviceGetTLNodeMap(hDev.handle, out res.handle);
            return res;
        }

        static public PYLON_CHUNKPARSER_HANDLE DeviceCreateChunkParser(PYLON_DEVICE_HANDLE hDev)
        {
            PYLON_CHUNKPARSER_HANDLE res = new PYLON_CHUNKPARSER_HANDLE();
            // Paired with DeviceDestroyChunkParser, which takes this handle together with the same
            // device handle.
            PylonDeviceCreateChunkParser(hDev.handle, out res.handle);
            return res;
        }

        static public void DeviceDestroyChunkParser(PYLON_DEVICE_HANDLE hDev, PYLON_CHUNKPARSER_HANDLE hChp)
        {
            // Both handles are unwrapped and passed to the native destroy.
            PylonDeviceDestroyChunkParser(hDev.handle, hChp.handle);
        }

        static public PYLON_EVENTADAPTER_HANDLE DeviceCreateEventAdapter(PYLON_DEVICE_HANDLE hDev)
        {
            PYLON_EVENTADAPTER_HANDLE res = new PYLON_EVENTADAPTER_HANDLE();
            // Paired with DeviceDestroyEventAdapter in the same way as the chunk parser pair.
            PylonDeviceCreateEventAdapter(hDev.handle, out res.handle);
            return res;
        }

        static public void DeviceDestroyEventAdapter(PYLON_DEVICE_HANDLE hDev, PYLON_EVENTADAPTER_HANDLE hEva)
        {
            // Both handles are unwrapped and passed to the native destroy.
            PylonDeviceDestroyEventAdapter(hDev.handle, hEva.handle);
        }

        static public void DeviceSetIntegerFeature(PYLON_DEVICE_HANDLE hDev, string name, Int64 value)
        {
            // The 64-bit value is passed unchanged.
            PylonDeviceSetIntegerFeature(hDev.handle, name, value);
        }

        static public Int64 DeviceGetIntegerFeature(PYLON_DEVICE_HANDLE hDev, string name)
        {
            Int64 res;
            // The 64-bit value comes back unchanged through out.
            PylonDeviceGetIntegerFeature(hDev.handle, name, out res);
            return res;
        }

        static public Int64 DeviceGetIntegerFeatureMin(PYLON_DEVICE_HANDLE hDev, string name)
        {
            Int64 res;
            // Min, Max and Inc are each read in a separate native call, so describing one integer
            // range takes three calls.
            PylonDeviceGetIntegerFeatureMin(hDev.handle, name, out res);
            return res;
        }

        static public Int64 DeviceGetIntegerFeatureMax(PYLON_DEVICE_HANDLE hDev, string name)
        {
            Int64 res;
            PylonDeviceGetIntegerFeatureMax(hDev.handle, name, out res);
            return res;
        }

        static public Int64 DeviceGetIntegerFeatureInc(PYLON_DEVICE_HANDLE hDev, string name)
        {
            Int64 res;
            PylonDeviceGetIntegerFeatureInc(hDev.handle, name, out res);
            return res;
        }

        static public void DeviceSetFloatFeature(PYLON_DEVICE_HANDLE hDev, string name, double value)
        {
            // The double is passed unchanged.
            PylonDeviceSetFloatFeature(hDev.handle, name, value);
        }

        static public double DeviceGetFloatFeature(PYLON_DEVICE_HANDLE hDev, string name)
        {
            double res;
            PylonDeviceGetFloatFeature(hDev.handle, name, out res);
            // The double comes back unchanged through out.
            return res;
        }

        static public double DeviceGetFloatFeatureMin(PYLON_DEVICE_HANDLE hDev, string name)
        {
            double res;
            PylonDeviceGetFloatFeatureMin(hDev.handle, name, out res);
            return res;
        }

        static public double DeviceGetFloatFeatureMax(PYLON_DEVICE_HANDLE hDev, string name)
        {
            double res;
            PylonDeviceGetFloatFeatureMax(hDev.handle, name, out res);
            return res;
        }

        static public void DeviceSetBooleanFeature(PYLON_DEVICE_HANDLE hDev, string name, bool value)
        {
            // The bool becomes byte 1 or 0.
            PylonDeviceSetBooleanFeature(hDev.handle, name, value ? (byte)1 : (byte)0);
        }

        static public bool DeviceGetBooleanFeature(PYLON_DEVICE_HANDLE hDev, string name)
        {
            byte res;
            PylonDeviceGetBooleanFeature(hDev.handle, name, out res);
            // Any nonzero byte maps to true.
            return res != 0;
        }

        static public void DeviceExecuteCommandFeature(PYLON_DEVICE_HANDLE hDev, string name)
        {
            // Only starts the command; DeviceIsCommandDone is the separate query for completion.
            PylonDeviceExecuteCommandFeature(hDev.handle, name);
        }

        static public bool DeviceIsCommandDone(PYLON_DEVICE_HANDLE hDev, string name)
        {
            byte res;
            PylonDeviceIsCommandDone(hDev.handle, name, out res);
            // Any nonzero byte means the command reports done.
            return res != 0;
        }

        static public void DeviceFeatureFromString(PYLON_DEVICE_HANDLE hDev, string name, string value)
        {
            // Both strings are marshaled as ANSI; parsing of the value happens on the native side.
            PylonDeviceFeatureFromString(hDev.handle, name, value);
        }

        static public string DeviceFeatureToString(PYLON_DEVICE_HANDLE hDev, string name)
        {
            string res;
            // The BSTR result arrives as a managed string and is returned as is.
            PylonDeviceFeatureToStringBstr(hDev.handle, name, out res);
            return res;
        }

        static public bool DeviceFeatureIsImplemented(PYLON_DEVICE_HANDLE hDev, string name)
        {
            short res;
            // The 16-bit result maps to true for any nonzero value, so -1 and 1 both give true.
            PylonDeviceFeatureIsImplementedVb(hDev.handle, name, out res);
            return res != 0;
        }

        static public bool DeviceFeatureIsAvailable(PYLON_DEVICE_HANDLE hDev, string name)
        {
            short res;
            // Same short-to-bool mapping as DeviceFeatureIsImplemented.
            PylonDeviceFeatureIsAvailableVb(hDev.handle, name, out res);
            return res != 0;
        }

        static public bool DeviceFeatureIsReadable(PYLON_DEVICE_HANDLE hDev, string name)
        {
            short res;
            // Same short-to-bool mapping for readability.
            PylonDeviceFeatureIsReadableVb(hDev.handle, name, out res);
            return res != 0;
        }

        static public bool DeviceFeatureIsWritable(PYLON_DEVICE_HANDLE hDev, string name)
        {
            short res;
            // Same short-to-bool mapping for writability.
            PylonDeviceFeatureIsWritableVb(hDev.handle, name, out res);
            return res != 0;
        }

        static public EGenApiAccessMode DeviceFeatureGetAccessMode(PYLON_DEVICE_HANDLE hDev, string name)
        {
            int res;
            // The Int32 is cast to EGenApiAccessMode without a range check.
            PylonDeviceFeatureGetAccessMode(hDev.handle, name, out res);
            return (EGenApiAccessMode)res;
        }

        static public void StreamGrabberOpen(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            // Opens the grabber identified by the unwrapped handle.
            PylonStreamGrabberOpen(hStg.handle);
        }

        static public void StreamGrabberClose(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            // Closes the grabber identified by the unwrapped handle.
            PylonStreamGrabberClose(hStg.handle);
        }

        static public bool StreamGrabberIsOpen(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            byte res;
            PylonStreamGrabberIsOpen(hStg.handle, out res);
            // Any nonzero byte counts as open.
            return res != 0;
        }

        static public PYLON_WAITOBJECT_HANDLE StreamGrabberGetWaitObject(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            PYLON_WAITOBJECT_HANDLE res = new PYLON_WAITOBJECT_HANDLE();
            // Returns the grabber's wait object handle, usable with WaitObjectWait or
            // WaitObjectsAdd.
            PylonStreamGrabberGetWaitObject(hStg.handle, out res.handle);
            return res;
        }

        static public void StreamGrabberSetMaxNumBuffer(PYLON_STREAMGRABBER_HANDLE hStg, UInt32 numBuffers)
        {
            // UInt32 widened to pointer size.
            PylonStreamGrabberSetMaxNumBuffer(hStg.handle, (System.IntPtr)numBuffers);
        }

        static public UInt32 StreamGrabberGetMaxNumBuffer(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            System.IntPtr res;
            PylonStreamGrabberGetMaxNumBuffer(hStg.handle, out res);
            // Pointer-sized value narrowed to UInt32.
            return (uint)res;
        }

        static public void StreamGrabberSetMaxBufferSize(PYLON_STREAMGRABBER_HANDLE hStg, UInt32 maxSize)
        {
            // UInt32 widened to pointer size.
            PylonStreamGrabberSetMaxBufferSize(hStg.handle, (System.IntPtr)maxSize);
        }

        static public UInt32 StreamGrabberGetMaxBufferSize(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            System.IntPtr res;
            PylonStreamGrabberGetMaxBufferSize(hStg.handle, out res);
            // Pointer-sized value narrowed to UInt32; StreamGrabberRegisterBuffer uses this to
            // size a buffer it allocates.
            return (uint)res;
        }

        static public PYLON_STREAMBUFFER_HANDLE StreamGrabberRegisterBuffer<T>(PYLON_STREAMGRABBER_HANDLE hStg, ref PylonBuffer<T> buffer)
        {
            // The handle object is created up front so the native call can fill its handle field.
            PYLON_STREAMBUFFER_HANDLE res = new PYLON_STREAMBUFFER_HANDLE();
            // When the caller passes null, a buffer sized from the grabber's current maximum
            // buffer size is allocated and handed back through ref, so the caller holds the same
            // buffer the returned handle refers to.
            if (buffer == null)
            {
                buffer = new PylonBuffer<T>(StreamGrabberGetMaxBufferSize(hStg), true);
            }
            // Registers the buffer's own SizeByte, not the grabber maximum, so a caller-supplied
            // buffer is registered at whatever size it has.
            PylonStreamGrabberRegisterBuffer(hStg.handle, buffer.Pointer, (System.IntPtr)buffer.SizeByte, out res.handle);
            return res;
        }

        static public void StreamGrabberDeregisterBuffer(PYLON_STREAMGRABBER_HANDLE hStg, PYLON_STREAMBUFFER_HANDLE hBuf)
        {
            // Both handles are unwrapped for the native deregistration.
            PylonStreamGrabberDeregisterBuffer(hStg.handle, hBuf.handle);
        }

        static public void StreamGrabberPrepareGrab(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            // Forwards to the native prepare step for this grabber.
            PylonStreamGrabberPrepareGrab(hStg.handle);
        }

        static public void StreamGrabberQueueBuffer(PYLON_STREAMGRABBER_HANDLE hStg, PYLON_STREAMBUFFER_HANDLE hBuf, Int32 context)
        {
            // The Int32 context is widened to pointer size and comes back as Context in the grab
            // result for this buffer.
            PylonStreamGrabberQueueBuffer(hStg.handle, hBuf.handle, (System.IntPtr)context);
        }

        static private PylonGrabResult_t CreateGrabResultEx(PylonGrabResultInternal resultIn)
        {
            var resultOut = new PylonGrabResult_t();
            // Narrowing back to int is lossless for contexts that came from
            // StreamGrabberQueueBuffer, since they started as Int32.
            resultOut.Context = (int)resultIn.Context;
            resultOut.hBuffer = new PYLON_STREAMBUFFER_HANDLE();
            // A fresh handle object is made for each result, holding the raw native handle of the
            // filled buffer.
            resultOut.hBuffer.handle = resultIn.hBuffer;
            // Enum casts are unchecked, so unknown native codes pass through as unnamed enum
            // values.
            resultOut.Status = (EPylonGrabStatus)resultIn.Status;
            resultOut.FrameNr = resultIn.FrameNr;
            resultOut.PayloadType = (EPylonPayloadType)resultIn.PayloadType;
            resultOut.PixelType = (EPylonPixelType)resultIn.PixelType;
            resultOut.TimeStamp = resultIn.TimeStamp;
            resultOut.SizeX = resultIn.SizeX;
            resultOut.SizeY = resultIn.SizeY;
            resultOut.OffsetX = resultIn.OffsetX;
            resultOut.OffsetY = resultIn.OffsetY;
            resultOut.PaddingX = resultIn.PaddingX;
            resultOut.PaddingY = resultIn.PaddingY;
            resultOut.PayloadSize = resultIn.PayloadSize;
            resultOut.ErrorCode = resultIn.ErrorCode;
            resultOut.BlockID = resultIn.BlockID;
            return resultOut;
        }

        static public bool StreamGrabberRetrieveResult(PYLON_STREAMGRABBER_HANDLE hStg, out PylonGrabResult_t grabResult)
        {
            PylonGrabResultInternal resultInternal;
            byte res;
            PylonStreamGrabberRetrieveResult(hStg.handle, out resultInternal, out res);
            // The result is converted whenever the native call returns; only the return value
            // tells whether it holds a real result.
            grabResult = CreateGrabResultEx(resultInternal);
            return res != 0;
        }

        static public void StreamGrabberFinishGrab(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            // Forwards the finish step to the native grabber.
            PylonStreamGrabberFinishGrab(hStg.handle);
        }

        static public void StreamGrabberCancelGrab(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            // Forwards the cancel step to the native grabber.
            PylonStreamGrabberCancelGrab(hStg.handle);
        }

        static public NODEMAP_HANDLE StreamGrabberGetNodeMap(PYLON_STREAMGRABBER_HANDLE hStg)
        {
            NODEMAP_HANDLE res = new NODEMAP_HANDLE();
            // New node map handle for the stream grabber.
            PylonStreamGrabberGetNodeMap(hStg.handle, out res.handle);
            return res;
        }

        static public bool WaitObjectIsValid(PYLON_WAITOBJECT_HANDLE hWobj)
        {
            byte res;
            PylonWaitObjectIsValid(hWobj.handle, out res);
            // Any nonzero byte means valid.
            return res != 0;
        }

        static public bool WaitObjectWait(PYLON_WAITOBJECT_HANDLE hWobj, UInt32 timeout)
        {
            byte res;
            // The timeout is passed unchanged; any nonzero byte means the wait succeeded.
            PylonWaitObjectWait(hWobj.handle, timeout, out res);
            return res != 0;
        }

        static public EPylonWaitExResult WaitObjectWaitEx(PYLON_WAITOBJECT_HANDLE hWobj, UInt32 timeout, bool alertable)
        {
            Int32 res;
            // The alertable flag becomes a 1 or 0 byte, and the Int32 answer is cast to
            // EPylonWaitExResult unchecked.
            PylonWaitObjectWaitEx(hWobj.handle, timeout, alertable ? (byte)1 : (byte)0, out res);
            return (EPylonWaitExResult)res;
        }

        static public PYLON_WAITOBJECT_HANDLE WaitObjectCreate()
        {
            PYLON_WAITOBJECT_HANDLE res = new PYLON_WAITOBJECT_HANDLE();
            // New standalone wait object; WaitObjectDestroy releases it.
            PylonWaitObjectCreate(out res.handle);
            return res;
        }

        static public void WaitObjectDestroy(PYLON_WAITOBJECT_HANDLE hWobj)
        {
            // Releases the native wait object behind the handle.
            PylonWaitObjectDestroy(hWobj.handle);
        }

        static public void WaitObjectSignal(PYLON_WAITOBJECT_HANDLE hWobj)
        {
            // Sets the wait object to signaled.
            PylonWaitObjectSignal(hWobj.handle);
        }

        static public void WaitObjectReset(PYLON_WAITOBJECT_HANDLE hWobj)
        {
            // Returns the wait object to non-signaled.
            PylonWaitObjectReset(hWobj.handle);
        }

        static public PYLON_WAITOBJECTS_HANDLE WaitObjectsCreate()
        {
            PYLON_WAITOBJECTS_HANDLE res = new PYLON_WAITOBJECTS_HANDLE();
            // New wait-object set; WaitObjectsDestroy releases it.
            PylonWaitObjectsCreate(out res.handle);
            return res;
        }

        static public void WaitObjectsDestroy(PYLON_WAITOBJECTS_HANDLE hWos)
        {
            PylonWaitObjectsDestroy(hWos.handle);
        }

        static public UInt32 WaitObjectsAdd(PYLON_WAITOBJECTS_HANDLE hWos, PYLON_WAITOBJECT_HANDLE hWobj)
        {
            System.IntPtr index;
            // The slot index of the added object comes back pointer-sized.
            PylonWaitObjectsAdd(hWos.handle, hWobj.handle, out index);
            // Narrowed to UInt32; this index is what WaitObjectsWaitForAny reports for this
            // object.
            return (uint)index;
        }

        static public void WaitObjectsRemoveAll(PYLON_WAITOBJECTS_HANDLE hWos)
        {
            // Clears the set without destroying it.
            PylonWaitObjectsRemoveAll(hWos.handle);
        }

        static public bool WaitObjectsWaitForAll(PYLON_WAITOBJECTS_HANDLE hWos, UInt32 timeout)
        {
            byte res;
            PylonWaitObjectsWaitForAll(hWos.handle, timeout, out res);
            // Any nonzero byte means all objects were signaled within the timeout.
            return res != 0;
        }

        static public bool WaitObjectsWaitForAny(PYLON_WAITOBJECTS_HANDLE hWos, UInt32 timeout, out UInt32 index)
        {
            System.IntPtr indexParameter;
            byte res;
            PylonWaitObjectsWaitForAny(hWos.handle, timeout, out indexParameter, out res);
            // The index is assigned even when the wait returns false, so callers must check the
            // return value before using it.
            index = (uint)indexParameter;
            return res != 0;
        }

        static public EPylonWaitExResult WaitObjectsWaitForAllEx(PYLON_WAITOBJECTS_HANDLE hWos, UInt32 timeout, bool alertable)
        {
            Int32 res;
            // Same Ex conversion as WaitObjectWaitEx, applied to the whole set.
            PylonWaitObjectsWaitForAllEx(hWos.handle, timeout, alertable ? (byte)1 : (byte)0, out res);
            return (EPylonWaitExResult)res;
        }

        static public EPylonWaitExResult WaitObjectsWaitForAnyEx(PYLON_WAITOBJECTS_HANDLE hWos, UInt32 timeout, out UInt32 index, bool alertable)
        {
            System.IntPtr indexParameter;
            Int32 res;
            PylonWaitObjectsWaitForAnyEx(hWos.handle, timeout, out indexParameter, alertable ? (byte)1 : (byte)0, out res);
            // The index is assigned regardless of the wait code returned.
            index = (uint)indexParameter;
            return (EPylonWaitExResult)res;
        }

        static public void EventGrabberOpen(PYLON_EVENTGRABBER_HANDLE hEvg)
        {
            // Opens the event grabber behind the handle.
            PylonEventGrabberOpen(hEvg.handle);
        }

        static public void EventGrabberClose(PYLON_EVENTGRABBER_HANDLE hEvg)
        {
            // Closes the event grabber behind the handle.
            PylonEventGrabberClose(hEvg.handle);
        }

        static public bool EventGrabberIsOpen(PYLON_EVENTGRABBER_HANDLE hEvg)
        {
            byte res;
            PylonEventGrabberIsOpen(hEvg.handle, out res);
            // Any nonzero byte counts as open.
            return res != 0;
        }

        static public PYLON_WAITOBJECT_HANDLE EventGrabberGetWaitObject(PYLON_EVENTGRABBER_HANDLE hEvg)
        {
            PYLON_WAITOBJECT_HANDLE res = new PYLON_WAITOBJECT_HANDLE();
            // New wait object handle for the event grabber.
            PylonEventGrabberGetWaitObject(hEvg.handle, out res.handle);
            return res;
        }

        static public NODEMAP_HANDLE EventGrabberGetNodeMap(PYLON_EVENTGRABBER_HANDLE hEvg)
        {
            NODEMAP_HANDLE res = new NODEMAP_HANDLE();
            // New node map handle for the event grabber.
            PylonEventGrabberGetNodeMap(hEvg.handle, out res.handle);
            return res;
        }

        static public UInt32 EventGrabberGetNumBuffers(PYLON_EVENTGRABBER_HANDLE hEvg)
        {
            System.IntPtr res;
            PylonEventGrabberGetNumBuffers(hEvg.handle, out res);
            // Pointer-sized count narrowed to UInt32.
            return (uint)res;
        }

        static public void EventGrabberSetNumBuffers(PYLON_EVENTGRABBER_HANDLE hEvg, UInt32 numBuffers)
        {
            // UInt32 widened to pointer size.
            PylonEventGrabberSetNumBuffers(hEvg.handle, (System.IntPtr)numBuffers);
        }

        static public bool EventGrabberRetrieveEvent(PYLON_EVENTGRABBER_HANDLE hEvg, ref PylonEventResult_t eventResult)
        {
            // A null result object is replaced by a new one and returned through ref; a reused
            // object has its m_eventData overwritten on each call.
            if (eventResult == null)
            {
                eventResult = new PylonEventResult_t();
            }
            byte res;
            // The native call writes straight into the object's m_eventData field through out,
            // with no intermediate copy in this method.
            PylonEventGrabberRetrieveEvent(hEvg.handle, out eventResult.m_eventData, out res);
            // Any nonzero byte means an event was retrieved.
            return res != 0;
        }

        static public void EventAdapterDeliverMessage(PYLON_EVENTADAPTER_HANDLE hEva, PylonEventResult_t eventResult)
        {
            // A null eventResult fails with NullReferenceException before the native call, since
            // its field is taken by ref.
            PylonEventAdapterDeliverMessage(hEva.handle, ref eventResult.m_eventData);
        }

        static public void ChunkParserAttachBuffer<T>(PYLON_CHUNKPARSER_HANDLE hChp, PylonBuffer<T> buffer)
        {
            // The buffer's pointer and its full SizeByte are handed to the parser.
            PylonChunkParserAttachBuffer(hChp.handle, buffer.Pointer, (System.IntPtr)buffer.SizeByte);
        }

        static public void ChunkParserDetachBuffer(PYLON_CHUNKPARSER_HANDLE hChp)
        {
            // Detaches whatever buffer is currently attached to the parser.
            PylonChunkParserDetachBuffer(hChp.handle);
        }

        static public bool ChunkParserHasCRC(PYLON_CHUNKPARSER_HANDLE hChp)
        {
            byte res;
            PylonChunkParserHasCRC(hChp.handle, out res);
            // Any nonzero byte means the attached data carries a CRC.
            return res != 0;
        }

        static public bool ChunkParserCheckCRC(PYLON_CHUNKPARSER_HANDLE hChp)
        {
            byte res;
            PylonChunkParserCheckCRC(hChp.handle, out res);
            // Any nonzero byte means the CRC check passed.
            return res != 0;
        }

        static public void ChunkParserUpdateBuffer<T>(PYLON_CHUNKPARSER_HANDLE hChp, PylonBuffer<T> buffer)
        {
            // Only the pointer is passed; no size accompanies it, unlike ChunkParserAttachBuffer.
            PylonChunkParserUpdateBuffer(hChp.handle, buffer.Pointer);
        }

        static public void DeviceDeregisterRemovalCallback(PYLON_DEVICE_HANDLE hDev, PYLON_DEVICECALLBACK_HANDLE hCb)
        {
            // The native deregistration runs before the map entry is removed, so the handler stays
            // referenced until the native side has dropped it.
            PylonDeviceDeregisterRemovalCallback(hDev.handle, hCb.handle);

            // remove reference of hDev and hCb from local map
            lock (DeviceHandleToObject.map_lock)
            {
                // The key pairs device handle and callback handle, so one device can hold several
                // callbacks as separate entries.
                var key = new KeyValuePair<System.IntPtr, System.IntPtr>(hDev.handle, hCb.handle);
                DeviceHandleToObject.map.Remove(key);
            }
        }

        static public PYLON_DEVICECALLBACK_HANDLE DeviceRegisterRemovalCallback(PYLON_DEVICE_HANDLE hDev, DeviceCallbackHandler cbFunction)
        {
            PYLON_DEVICECALLBACK_HANDLE res = new PYLON_DEVICECALLBACK_HANDLE();
            // The native side receives the handler's m_deviceCallbackApi delegate, not the handler
            // object itself.
            PylonDeviceRegisterRemovalCallback(hDev.handle, cbFunction.m_deviceCallbackApi, out res.handle);

            // store reference to callback object in local map, to keep it alive while reference is unmanged
            if (res.handle != System.IntPtr.Zero)
            {
                // Stored only when the native side returned a nonzero callback handle.
                lock(DeviceHandleToObject.map_lock)
                {
                    var key = new KeyValuePair<System.IntPtr, System.IntPtr>(hDev.handle, res.handle);
                    DeviceHandleToObject.map.Add(key, cbFunction);
                }
            }
            // The handle returned here is the one DeviceDeregisterRemovalCallback needs later.
            return res;
        }

        static public void DestroyDevice(PYLON_DEVICE_HANDLE hDev)
        {
            // Map entries for this device are removed under the lock before the native destroy
            // runs.
            lock (DeviceHandleToObject.map_lock)
            {
                // remove pairs of hDev and cbFunction
                var removeList = new List<KeyValuePair<System.IntPtr, System.IntPtr>>();
                // Matches on the device half of each key only, so every callback registered for
                // this device is dropped, whatever its callback handle.
                foreach (KeyValuePair<System.IntPtr, System.IntPtr> item in DeviceHandleToObject.map.Keys)
                {
                    if (item.Key == hDev.handle)
                    {
                        removeList.Add(item);
                    }
                }
                // Removal happens in a second pass over the collected keys, so the map is not
                // changed while its keys are being enumerated.
                foreach (var item in removeList)
                {
                    DeviceHandleToObject.map.Remove(item);
                }
            }
            // The native destroy runs last, after the managed references are gone.
            PylonDestroyDevice(hDev.handle);
        }

        static public SafeWaitHandle WaitObjectGetW32Handle(PYLON_WAITOBJECT_HANDLE hWobj)
        {
            System.IntPtr resIp;
            // The raw Win32 handle comes back through out.
            PylonWaitObjectGetW32Handle(hWobj.handle, out resIp);
            // With ownsHandle false, disposing the SafeWaitHandle does not close the native
            // handle, which stays with the wait object.
            return new SafeWaitHandle(resIp, false);
        }

        static public void DevicePortRead<T>(PYLON_DEVICE_HANDLE hDev, ref PylonBuffer<T> buffer, Int64 Address, UInt32 Length)
        {
            // A null buffer is replaced by one allocated from Length and returned through ref.
            if (buffer == null)
            {
                buffer = new PylonBuffer<T>(Length, true);
            }
            else
            {
                // A caller buffer smaller than Length is rejected before any native call: SizeByte
                // 8 with Length 16 throws, while 16 with 16 passes.
                if (buffer.SizeByte < Length)
                {
                    throw new System.Exception("Invalid arguments for PortRead. The size of the passed buffer is smaller than the parameter Length.");
                }
            }
            // Length, not SizeByte, is sent, so only the first Length bytes of a larger buffer
            // take part.
            PylonDevicePortRead(hDev.handle, buffer.Pointer, Address, (System.IntPtr)Length);
        }

        static public void DevicePortWrite<T>(PYLON_DEVICE_HANDLE hDev, PylonBuffer<T> buffer, Int64 Address, UInt32 Length)
        {
            // There is no null branch here; a null buffer fails with NullReferenceException on
            // SizeByte.
            if (buffer.SizeByte < Length)
            {
                throw new System.Exception("Invalid arguments for PortWrite. The size of the passed buffer is smaller than the parameter Length.");
            }
            // Length, not SizeByte, bounds the write.
            PylonDevicePortWrite(hDev.handle, buffer.Pointer, Address, (System.IntPtr)Length);
        }

        static public PYLON_FORMAT_CONVERTER_HANDLE PixelFormatConverterCreate(PYLON_DEVICE_HANDLE hDev, Int32 outAlign)
        {
            PYLON_FORMAT_CONVERTER_HANDLE res = new PYLON_FORMAT_CONVERTER_HANDLE();
            // outAlign passes unchanged; the converter handle is filled through out.
            PylonPixelFormatConverterCreate(hDev.handle, outAlign, out res.handle);
            return res;
        }

        static public UInt32 PixelFormatConverterGetOutputBufferSize(PYLON_FORMAT_CONVERTER_HANDLE hConv)
        {
            System.IntPtr res;
            PylonPixelFormatConverterGetOutputBufferSize(hConv.handle, out res);
            // Pointer-sized size narrowed to UInt32.
            return (uint)res;
        }

        static public void PixelFormatConverterConvert<TargetT,SourceT>(PYLON_FORMAT_CONVERTER_HANDLE hConv, ref PylonBuffer<TargetT> targetBuffer, PylonBuffer<SourceT> sourceBuffer)
        {
            // When no target buffer is given, its size comes from the native destination-size
            // query and the new buffer is returned through ref.
            if (targetBuffer == null)
            {
                uint targetBufferSize;
                PylonPixelFormatConverterGetDestinationBufferSize(hConv.handle, out targetBufferSize);
                targetBuffer = new PylonBuffer<TargetT>(targetBufferSize, true);
            }

            // The full SizeByte of both buffers is passed, so a caller-supplied target larger than
            // needed is offered whole.
            PylonPixelFormatConverterConvert(hConv.handle, targetBuffer.Pointer, (System.IntPtr)targetBuffer.SizeByte, sourceBuffer.Pointer, (System.IntPtr)sourceBuffer.SizeByte);
        }

        static public void PixelFormatConverterDestroy(PYLON_FORMAT_CONVERTER_HANDLE hConv)
        {
            // Releases the converter behind the handle.
            PylonPixelFormatConverterDestroy(hConv.handle);
        }

        static public Int32 BitsPerPixel(EPylonPixelType pixelType)
        {
            Int32 res;
            // The bit count is returned unchanged.
            PylonBitsPerPixel(pixelType, out res);
            return res;
        }

        static public bool IsMono(EPylonPixelType pixelType)
        {
            byte res;
            // Any nonzero byte means a mono pixel type.
            PylonIsMono(pixelType, out res);
            return res != 0;
        }

        static public bool IsBayer(EPylonPixelType pixelType)
        {
            byte res;
            // Any nonzero byte means a Bayer pixel type.
            PylonIsBayer(pixelType, out res);
            return res != 0;
        }

        static public EPylonPixelType PixelTypeFromString(string aString)
        {
            Int32 res;
            // The Int32 code is cast to EPylonPixelType unchecked.
            PylonPixelTypeFromString(aString, out res);
            return (EPylonPixelType)res;
        }

        static public PYLON_WAITOBJECT_HANDLE WaitObjectFromW32(SafeWaitHandle hW32, bool duplicate)
        {
            PYLON_WAITOBJECT_HANDLE res = new PYLON_WAITOBJECT_HANDLE();
            // The duplicate flag becomes a 1 or 0 byte; the new wait object handle is filled
            // through out.
            PylonWaitObjectFromW32(hW32, (byte)(duplicate ? 1 : 0), out res.handle);
            return res;
        }

        static public void FeaturePersistenceSave(NODEMAP_HANDLE hMap, string fileName)
        {
            // The file name is marshaled as an ANSI string.
            PylonFeaturePersistenceSave(hMap.handle, fileName);
        }

        static public void FeaturePersistenceLoad(NODEMAP_HANDLE hMap, string fileName, bool verify)
        {
            // The verify flag becomes a 1 or 0 byte.
            PylonFeaturePersistenceLoad(hMap.handle, fileName, verify ? (byte)1 : (byte)0);
        }

        static public string FeaturePersistenceSaveToString(NODEMAP_HANDLE hMap)
        {
            string res;
            // The BSTR result arrives as a managed string.
            PylonFeaturePersistenceSaveToStringBstr(hMap.handle, out res);
            return res;
        }

        static public void FeaturePersistenceLoadFromString(NODEMAP_HANDLE hMap, string features, bool verify)
        {
            // The features string is marshaled as ANSI and verify becomes a 1 or 0 byte.
            PylonFeaturePersistenceLoadFromString(hMap.handle, features, verify ? (byte)1 : (byte)0);
        }

        static public PYLON_IMAGE_FORMAT_CONVERTER_HANDLE ImageFormatConverterCreate()
        {
            PYLON_IMAGE_FORMAT_CONVERTER_HANDLE res = new PYLON_IMAGE_FORMAT_CONVERTER_HANDLE();
            // New converter handle; ImageFormatConverterDestroy releases it.
            PylonImageFormatConverterCreate(out res.handle);
            return res;
        }

        static public NODEMAP_HANDLE ImageFormatConverterGetNodeMap(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv)
        {
            NODEMAP_HANDLE res = new NODEMAP_HANDLE();
            // Node map handle of the converter.
            PylonImageFormatConverterGetNodeMap(hConv.handle, out res.handle);
            return res;
        }

        static public void ImageFormatConverterSetOutputPixelFormat(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv, EPylonPixelType pixelType)
        {
            // The enum is passed directly.
            PylonImageFormatConverterSetOutputPixelFormat(hConv.handle, pixelType);
        }

        static public EPylonPixelType ImageFormatConverterGetOutputPixelFormat(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv)
        {
            Int32 res;
            // The Int32 code is cast back to EPylonPixelType.
            PylonImageFormatConverterGetOutputPixelFormat(hConv.handle, out res);
            return (EPylonPixelType)res;
        }

        static public void ImageFormatConverterSetOutputPaddingX(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv, UInt32 paddingX)
        {
            // UInt32 widened to pointer size.
            PylonImageFormatConverterSetOutputPaddingX(hConv.handle, (System.IntPtr)paddingX);
        }

        static public UInt32 ImageFormatConverterGetOutputPaddingX(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv)
        {
            System.IntPtr res;
            PylonImageFormatConverterGetOutputPaddingX(hConv.handle, out res);
            // Pointer-sized padding narrowed to UInt32.
            return (uint)res;
        }

        static public UInt32 ImageFormatConverterGetBufferSizeForConversion(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv, EPylonPixelType sourcePixelType, UInt32 sourceWidth, UInt32 sourceHeight)
        {
            System.IntPtr res;
            // The required size is computed natively from pixel type, width and height and
            // narrowed to UInt32.
            PylonImageFormatConverterGetBufferSizeForConversion(hConv.handle, sourcePixelType, sourceWidth, sourceHeight, out res);
            return (uint)res;
        }

        static public void ImageFormatConverterConvert<T>(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv, ref PylonBuffer<T> targetBuffer, PylonBuffer<T> sourceBuffer, EPylonPixelType sourcePixelType, UInt32 sourceWidth, UInt32 sourceHeight, UInt32 sourcePaddingX, EPylonImageOrientation sourceOrientation)
        {
            // A null target is sized through ImageFormatConverterGetBufferSizeForConversion from
            // the source pixel type, width and height; source padding and orientation are not part
            // of that query.
            if (targetBuffer == null)
            {
                uint targetBufferSize = ImageFormatConverterGetBufferSizeForConversion(hConv, sourcePixelType, sourceWidth, sourceHeight);
                targetBuffer = new PylonBuffer<T>(targetBufferSize, true);
            }
            
            // The full SizeByte of both buffers goes to the native side, along with the source
            // padding widened to pointer size.
            PylonImageFormatConverterConvert(hConv.handle, targetBuffer.Pointer, (System.IntPtr)targetBuffer.SizeByte,
                sourceBuffer.Pointer, (System.IntPtr)sourceBuffer.SizeByte, sourcePixelType, sourceWidth, sourceHeight, (System.IntPtr)sourcePaddingX, sourceOrientation);
        }

        static public void ImageFormatConverterDestroy(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv)
        {
            // Releases the converter behind the handle.
            PylonImageFormatConverterDestroy(hConv.handle);
        }

        static unsafe public void ImagePersistenceSave<T>(EPylonImageFileFormat imageFileFormat, string filename, PylonBuffer<T> buffer, EPylonPixelType pixelType, UInt32 width, UInt32 height, UInt32 paddingX, EPylonImageOrientation orientation, PylonImagePersistenceOptions_t options)
        {
            // Null options mean a zero pointer, the same call the overload without options makes.
            if (options == null)
            {
                PylonImagePersistenceSave(imageFileFormat, filename, buffer.Pointer, (System.IntPtr)buffer.SizeByte, pixelType, width, height, (System.IntPtr)paddingX, orientation, System.IntPtr.Zero);
            }
            else
            {
                // fixed pins the options object for the duration of the call so the struct address
                // stays valid while native code reads it.
                fixed (PylonImagePersistenceOptionsInternal_t* ptr = &options.m_options)
                    PylonImagePersistenceSave(imageFileFormat, filename, buffer.Pointer, (System.IntPtr)buffer.SizeByte, pixelType, width, height, (System.IntPtr)paddingX, orientation, (System.IntPtr)ptr);
            }
        }

        static public void ImagePersistenceSave<T>(EPylonImageFileFormat imageFileFormat, string filename, PylonBuffer<T> buffer, EPylonPixelType pixelType, UInt32 width, UInt32 height, UInt32 paddingX, EPylonImageOrientation orientation)
        {
            // Identical to the options overload called with null options.
            PylonImagePersistenceSave(imageFileFormat, filename, buffer.Pointer, (System.IntPtr)buffer.SizeByte, pixelType, width, height, (System.IntPtr)paddingX, orientation, System.IntPtr.Zero);
        }

        static public bool ImagePersistenceLoad<T>(string filename, ref PylonBuffer<T> buffer, out System.IntPtr bufferSize, out EPylonPixelType pixelType, out System.UInt32 width, out System.UInt32 height, out UInt32 paddingX, out EPylonImageOrientation orientation)
        {
            // Starts out true and is cleared only on the buffer-too-small result.
            bool loaded = true;
            pixelType = 0;
            width = 0;
            height = 0;
            int orientationInt = 0;

            // Padding arrives pointer-sized and is narrowed to UInt32 only after both native calls
            // succeed.
            System.IntPtr paddingXIP;

            // Without a buffer, a first call with a zero pointer is used only to learn the
            // required size.
            if (buffer == null)
            {
                // The code uses the bufferSize this call reports as the allocation size for the
                // real read.
                UInt32 hResult = PylonImagePersistenceLoad(filename, System.IntPtr.Zero, out bufferSize, out pixelType, out width, out height, out paddingXIP, out orientationInt);
                if (hResult == 0xC2000003)   // HRESULT of BUFFER_TOO_SMALL
                {
                    // The new buffer is returned to the caller through ref.
                    buffer = new PylonBuffer<T>((uint)bufferSize, true);
                }
                else
                {
                    // Only the buffer-too-small result lets this path continue; every other
                    // result, success included, throws with the native code attached.
                    throw new ImagePersistenceLoadException("HResult of PylonImagePersistenceLoad is " + hResult, (int)hResult);
                }
            }

            // Runs on both paths: after a fresh allocation it does the real read, and with a
            // caller-supplied buffer it is the only call. The native side reads the buffer's
            // capacity from bufferSize.
            bufferSize = (System.IntPtr)buffer.SizeByte;
            // bufferSize is overwritten by this call, so after it returns it holds what the native
            // side reported, not the capacity passed in.
            UInt32 hResult2 = PylonImagePersistenceLoad(filename, buffer.Pointer, out bufferSize, out pixelType, out width, out height, out paddingXIP, out orientationInt);
            // Zero is the only result treated as success.
            if (hResult2 != 0)
            {
                if (hResult2 == 0xC2000003)   // HRESULT of BUFFER_TOO_SMALL
                {
                    // A too-small caller buffer is not an error here: the method returns false,
                    // and bufferSize carries the native value, so a caller can retry with a larger
                    // buffer.
                    loaded = false;
                }
                else
                {
                    // Any other nonzero result throws and leaves orientation and paddingX unset.
                    throw new ImagePersistenceLoadException("HResult of PylonImagePersistenceLoad is " + hResult2, (int)hResult2);
                }
            }

            // The Int32 orientation code is cast to EPylonImageOrientation unchecked.
            orientation = (EPylonImageOrientation)orientationInt;
            paddingX = (uint)paddingXIP;

            // True for a complete load, false only for the buffer-too-small result on the second
            // call.
            return loaded;
        }

        static public PYLON_AVI_WRITER_HANDLE AviWriterCreate()
        {
            PYLON_AVI_WRITER_HANDLE res = new PYLON_AVI_WRITER_HANDLE();
            // New writer handle; AviWriterDestroy releases it.
            PylonAviWriterCreate(out res.handle);
            return res;
        }

        static public void AviWriterDestroy(PYLON_AVI_WRITER_HANDLE hWriter)
        {
            // Releases the writer behind the handle.
            PylonAviWriterDestroy(hWriter.handle);
        }

        static public void AviWriterClose(PYLON_AVI_WRITER_HANDLE hWriter)
        {
            // Closes the writer's current file.
            PylonAviWriterClose(hWriter.handle);
        }

        static public bool AviWriterIsOpen(PYLON_AVI_WRITER_HANDLE hWriter)
        {
            byte res;
            PylonAviWriterIsOpen(hWriter.handle, out res);
            // Any nonzero byte counts as open.
            return res != 0;
        }

        static public bool AviWriterCanAddWithoutConversion(PYLON_AVI_WRITER_HANDLE hWriter, EPylonPixelType pixelType, UInt32 width, UInt32 height, UInt32 paddingX, EPylonImageOrientation orientation)
        {
            byte res;
            // Padding widened to pointer size; any nonzero byte means the image can be added
            // without conversion.
            PylonAviWriterCanAddWithoutConversion(hWriter.handle, pixelType, width, height, (System.IntPtr)paddingX, orientation, out res);
            return res != 0;
        }

        static public void AviWriterAdd<T>(PYLON_AVI_WRITER_HANDLE hWriter, PylonBuffer<T> buffer, EPylonPixelType pixelType, UInt32 width, UInt32 height, UInt32 paddingX, EPylonImageOrientation orientation, EPylonKeyFrameSelection keyFrameSelection)
        {
            // The buffer's full SizeByte is passed along with the image description.
            PylonAviWriterAdd(hWriter.handle, buffer.Pointer, (System.IntPtr)buffer.SizeByte, pixelType, width, height, (System.IntPtr)paddingX, orientation, keyFrameSelection);
        }

        static public void AviWriterOpen(PYLON_AVI_WRITER_HANDLE hWriter, string filename, double framesPerSecondPlayback, EPylonPixelType pixelType, UInt32 width, UInt32 height, EPylonImageOrientation orientation)
        {
            // A zero options pointer tells the native open that no compression options are
            // supplied.
            PylonAviWriterOpen(hWriter.handle, filename, framesPerSecondPlayback, pixelType, width, height, orientation, System.IntPtr.Zero);
        }

        static public void AviWriterOpen(PYLON_AVI_WRITER_HANDLE hWriter, string filename, double framesPerSecondPlayback, EPylonPixelType pixelType, UInt32 width, UInt32 height, EPylonImageOrientation orientation, ref PylonAviCompressionOptions_t compressionOptions)
        {
            // Null options take the same path as the overload without options, and the ref stays
            // null.
            if (compressionOptions == null)
            {
                PylonAviWriterOpen(hWriter.handle, filename, framesPerSecondPlayback, pixelType, width, height, orientation, System.IntPtr.Zero);
                return;
            }

            // Both temporary buffers stay referenced until AssignAviCompressionOptionsEx disposes
            // them, which keeps them alive across the native call that reads through their
            // pointers.
            PylonBuffer<byte> formatBuffer = null, parmsBuffer = null;
            // The internal struct holds pointers into the temporary buffers rather than into the
            // caller's byte arrays.
            var options = CreateAviCompressionOptions(compressionOptions, out formatBuffer, out parmsBuffer);

            // Passed by ref so the native open can update the struct before it is copied back.
            PylonAviWriterOpenCompression(hWriter.handle, filename, framesPerSecondPlayback, pixelType, width, height, orientation, ref options);

            // Copies the native struct back into the caller's options object and disposes both
            // temporary buffers.
            AssignAviCompressionOptionsEx(ref compressionOptions,options,ref formatBuffer,ref parmsBuffer);
        }

        static public UInt32 AviWriterGetImageDataBytesWritten(PYLON_AVI_WRITER_HANDLE hWriter)
        {
            System.IntPtr res;
            PylonAviWriterGetImageDataBytesWritten(hWriter.handle, out res);
            // Pointer-sized byte count narrowed to UInt32.
            return (uint)res;
        }

        static public UInt32 AviWriterGetCountOfAddedImages(PYLON_AVI_WRITER_HANDLE hWriter)
        {
            System.IntPtr res;
            PylonAviWriterGetCountOfAddedImages(hWriter.handle, out res);
            // Pointer-sized image count narrowed to UInt32.
            return (uint)res;
        }

        static public void ImageWindowCreate(UInt32 winIndex, Int32 x, Int32 y, Int32 nWidth, Int32 nHeight)
        {
            // The window index is widened to pointer size; position and size pass unchanged,
            // sentinel included.
            PylonImageWindowCreate((System.IntPtr)winIndex, x, y, nWidth, nHeight);
        }

        static public void ImageWindowSetImage<T>(UInt32 winIndex, PylonBuffer<T> buffer, EPylonPixelType pixelType, UInt32 width, UInt32 height, UInt32 paddingX, EPylonImageOrientation orientation)
        {
            // The buffer's full SizeByte goes with the image description.
            PylonImageWindowSetImage((System.IntPtr)winIndex, buffer.Pointer, (System.IntPtr)buffer.SizeByte, pixelType, width, height, (System.IntPtr)paddingX, orientation);
        }

        static public System.IntPtr ImageWindowGetWindowHandle(UInt32 winIndex)
        {
            System.IntPtr res;
            PylonImageWindowGetWindowHandle((System.IntPtr)winIndex, out res);
            // The raw window handle is returned unchanged.
            return res;
        }

        static public void ImageWindowShow(UInt32 winIndex, Int32 nShow)
        {
            // The show code passes unchanged.
            PylonImageWindowShow((System.IntPtr)winIndex, nShow);
        }

        static public void ImageWindowShow(UInt32 winIndex)
        {
            // Uses the SW_SHOW code from EPylonShowWindow as the default show code.
            PylonImageWindowShow((System.IntPtr)winIndex, (Int32)EPylonShowWindow.EPylonShowWindow_SW_SHOW);
        }

        static public void ImageWindowHide(UInt32 winIndex)
        {
            // Index widened to pointer size before hiding.
            PylonImageWindowHide((System.IntPtr) winIndex);
        }

        static public void ImageWindowDisplayImage<T>(UInt32 winIndex, PylonBuffer<T> buffer, EPylonPixelType pixelType, UInt32 width, UInt32 height, UInt32 paddingX, EPylonImageOrientation orientation)
        {
            // Same argument conversions as ImageWindowSetImage, to the display entry point.
            PylonImageWindowDisplayImage((System.IntPtr)winIndex, buffer.Pointer, (System.IntPtr)buffer.SizeByte, pixelType, width, height, (System.IntPtr)paddingX, orientation);
        }

        static public void ImageWindowDisplayImage<T>(UInt32 winIndex, PylonBuffer<T> buffer, PylonGrabResult_t grabResult)
        {
            // Takes the description from the grab result and always uses top-down orientation; a
            // SizeX of 640 becomes width 640 after the UInt32 cast.
            PylonImageWindowDisplayImage(
                (System.IntPtr)winIndex, 
                buffer.Pointer, 
                (System.IntPtr)buffer.SizeByte, 
                grabResult.PixelType, 
                (System.UInt32)grabResult.SizeX,
                (System.UInt32)grabResult.SizeY, 
                (System.IntPtr)grabResult.PaddingX, 
                EPylonImageOrientation.ImageOrientation_TopDown);
        }

        static public void ImageWindowClose(UInt32 winIndex)
        {
            // Index widened to pointer size before closing.
            PylonImageWindowClose((System.IntPtr)winIndex);
        }

        // bstr returns
        static public string DeviceInfoGetPropertyValueByName(PYLON_DEVICE_INFO_HANDLE hDi, string name)
        {
            string res;
            // The BSTR result arrives as a managed string and is returned as is.
            PylonDeviceInfoGetPropertyValueByNameBstr(hDi.handle, name, out res);
            return res;
        }
        static public string DeviceInfoGetPropertyValueByIndex(PYLON_DEVICE_INFO_HANDLE hDi, UInt32 index)
        {
            string res;
            // Index widened to pointer size; value returned as a managed string.
            PylonDeviceInfoGetPropertyValueByIndexBstr(hDi.handle, (System.IntPtr)index, out res);
            return res;
        }
        static public string DeviceInfoGetPropertyName(PYLON_DEVICE_INFO_HANDLE hDi, UInt32 index)
        {
            string res;
            // Index widened to pointer size; property name returned as a managed string.
            PylonDeviceInfoGetPropertyNameBstr(hDi.handle, (System.IntPtr)index, out res);
            return res;
        }
        static public void GigEGetPersistentIpAddress(PYLON_DEVICE_HANDLE hDev, out string ipAddress, out string subnetMask, out string defaultGateway)
        {
            // The three out strings are filled directly by the native call.
            PylonGigEGetPersistentIpAddressBstr(hDev.handle, out ipAddress, out subnetMask, out defaultGateway);
        }


        // library management functions
        static public void Initialize()
        {
            // Bootstrapper.Initialize runs before the native initialize, so any failure there
            // stops PylonInitialize from being called.
            Bootstrapper.Initialize();
            PylonInitialize();
        }

        static public void Terminate()
        {
            // Both maps are cleared under their own locks before the native terminate, so no
            // callback handler stays referenced from here afterward.
            lock (DeviceHandleToObject.map_lock)
            {
                DeviceHandleToObject.map.Clear();
            }
            lock (NodeHandleToObject.map_lock)
            {
                // The node map table is cleared the same way, under its own lock.
                NodeHandleToObject.map.Clear();
            }
            // The native terminate runs only after both maps are empty.
            PylonTerminate();
        }

        // grab images
        static public bool DeviceGrabSingleFrame<T>( PYLON_DEVICE_HANDLE hDev, 
                                                Int32 channel, 
                                                ref PylonBuffer<T> buffer, 
                                                out PylonGrabResult_t grabResult, 
                                                UInt32 timeout)
        {
            PylonGrabResultInternal grabResultInternal;
            byte rdy;
            // A null buffer is sized from the device's PayloadSize feature and returned through
            // ref.
            if (buffer == null)
            {
                long payloadSize = DeviceGetIntegerFeature(hDev, "PayloadSize");
                // The 64-bit feature value is cast to uint, so a PayloadSize of 2304000 allocates
                // from 2304000.
                buffer = new PylonBuffer<T>((uint)payloadSize, true);
            }
            // Channel and buffer size are widened to pointer size; the timeout passes unchanged.
            PylonDeviceGrabSingleFrame( hDev.handle, 
                                        (System.IntPtr)channel, 
                                        buffer.Pointer,
                                        (System.IntPtr)buffer.SizeByte,
                                        out grabResultInternal, 
                                        out rdy,
                                        timeout);
            // The result is converted the same way as results from StreamGrabberRetrieveResult.
            grabResult = CreateGrabResultEx(grabResultInternal);
            // Any nonzero rdy byte means a frame was delivered.
            return rdy !=0;
        }
        /// <summary>
        /// One native call covers the whole single-frame grab; the buffer travels as pointer plus
        /// pointer-sized size.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "PylonDeviceGrabSingleFrame", ExactSpelling = false, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, PreserveSig = false)]
        private static extern void PylonDeviceGrabSingleFrame(   
                        System.IntPtr hDev, 
                        System.IntPtr channel, 
                        System.IntPtr buffer, 
                        System.IntPtr bufferSize,
                        out PylonGrabResultInternal grabResult, 
                        out byte rdy,
                        UInt32 timeout);

        /// <summary>
        /// Broadcast form: no timeout and no result array, so it cannot report which devices acted.
        /// </summary>
        static public unsafe void GigEIssueActionCommand(   UInt32   deviceKey,
                                                            UInt32   groupKey,
                                                            UInt32   groupMask,
                                                            string   broadcastAddress)
        {   // in this case numResults and results are 0, that is broadcast not to a subnet
            uint numResults = 0; // must be set to 0, broadcasts don't deliver results
            // Timeout 0 and a zero results pointer are what select the no-answers path.
            PylonGigEIssueActionCommand(deviceKey, groupKey, groupMask, broadcastAddress, 0, out numResults, System.IntPtr.Zero);
        }
        
        /// <summary>
        /// Collecting form: it waits up to timeoutMs for answers into an array of numResults
        /// entries.
        /// </summary>
        static public unsafe bool GigEIssueActionCommand(   UInt32                      deviceKey, 
                                                            UInt32                      groupKey,
                                                            UInt32                      groupMask,
                                                            string                      broadcastAddress,
                                                            UInt32                      timeoutMs,
                                                            UInt32                      numResults, 
                                                            ref PylonGigEActionCommandResult_t[]    results)
        {
            // A zero count is rejected before any native call.
            if (numResults == 0)
            {
                throw new System.Exception("Invalid arguments for GigEIssueActionCommand. NumResults must not be 0.");
            }
            // A zero timeout is rejected as well; the broadcast overload is the one that sends
            // zero.
            if (timeoutMs == 0)
            {
                throw new System.Exception("Invalid arguments for GigEIssueActionCommand. TimeoutMs must not be 0.");
            }

            // Native results array with one slot per expected answer.
            PylonGigEActionCommandResultInternal[] resultsArray = new PylonGigEActionCommandResultInternal[numResults>0?numResults:1];

            // issue the action command
            UInt32 cnt = numResults;
            // fixed pins the array for the native call so its address stays valid while the native
            // side writes the answers.
            fixed(PylonGigEActionCommandResultInternal* ptr = &resultsArray[0])
                PylonGigEIssueActionCommand(deviceKey, groupKey, groupMask, broadcastAddress, timeoutMs, out cnt, (System.IntPtr)ptr);

            
            // The copy always replaces the caller's results array, even when fewer answers came
            // back.
            bool ret = CopyGigeActionCommandResults(cnt, ref results, resultsArray);
	        // True only when every expected device answered and all answers were copied: with
	        // numResults 4 and cnt 3 the array holds 3 entries and the result is false; with cnt 4
	        // it is true.
	        return ((cnt == numResults) && ret);
        }

        /// <summary>
        /// Scheduled broadcast form: same as the plain broadcast plus the 64-bit action time.
        /// </summary>
        static public unsafe void GigEIssueScheduledActionCommand(UInt32  deviceKey,
                                                                  UInt32  groupKey,
                                                                  UInt32  groupMask,
                                                                  UInt64  actiontimeNs,
                                                                  string  broadcastAddress)
        {   // in this case numResults and results are 0, that is broadcast not to a subnet
            uint numResults = 0; // must be set to 0, broadcasts don't deliver results
            // Timeout 0 and a zero results pointer again select the no-answers path.
            PylonGigEIssueScheduledActionCommand(deviceKey, groupKey, groupMask, actiontimeNs, broadcastAddress, 0, out numResults, System.IntPtr.Zero);
        }

        /// <summary>
        /// Scheduled collecting form; the checks, pinning and copy follow the plain collecting
        /// overload.
        /// </summary>
        static public unsafe bool GigEIssueScheduledActionCommand(UInt32                      deviceKey,
                                                                  UInt32                      groupKey,
                                                                  UInt32                      groupMask,
                                                                  UInt64                      actiontimeNs,
                                                                  string                      broadcastAddress,
                                                                  UInt32                      timeoutMs,
                                                                  UInt32                      numResults,
                                                                  ref PylonGigEActionCommandResult_t[]    results)
        {
            // A zero count is rejected before any native call.
            if (numResults == 0)
            {
                throw new System.Exception("Invalid arguments for GigEIssueScheduledActionCommand. NumResults must not be 0.");
            }
            // A zero timeout is rejected before any native call.
            if (timeoutMs == 0)
            {
                throw new System.Exception("Invalid arguments for GigEIssueScheduledActionCommand. TimeoutMs must not be 0.");
            }

            // One slot per expected answer, as in the unscheduled form.
            PylonGigEActionCommandResultInternal[] resultsArray = new PylonGigEActionCommandResultInternal[numResults > 0 ? numResults : 1];

            // issue the action command
            UInt32 cnt = numResults;
            // The array is pinned only for the duration of the native call.
            fixed(PylonGigEActionCommandResultInternal* ptr = &resultsArray[0])
                PylonGigEIssueScheduledActionCommand(deviceKey, groupKey, groupMask, actiontimeNs, broadcastAddress, timeoutMs, out cnt, (System.IntPtr)ptr);

            // Same copy helper as the unscheduled form.
            bool ret = CopyGigeActionCommandResults(cnt, ref results, resultsArray);
            // Same success rule: the answer count must equal numResults and the copy must be
            // complete.
            return ((cnt == numResults) && ret);
        }

        /// <summary>
        /// Copies the first cnt native answers into a new results array. Each DeviceAddress is read
        /// from the fixed cDeviceAdressArraySize-byte field up to its first zero byte. Returns false
        /// when cnt exceeds the native array, in which case only the available answers are copied.
        /// </summary>
        static private unsafe bool CopyGigeActionCommandResults(UInt32 cnt, ref PylonGigEActionCommandResult_t[] results, PylonGigEActionCommandResultInternal[] resultsArray)
        {
            // With a 4-entry array, cnt 4 copies 4 and returns true, while cnt 6 copies 4 and
            // returns false.
            bool allCopied = cnt <= resultsArray.Length;
            int n = allCopied ? (int)cnt : resultsArray.Length;
            // A fresh array is built each call, sized to the copied count, so earlier contents of
            // the caller's array are discarded.
            results = new PylonGigEActionCommandResult_t[n];
            for (int i = 0; i < n; i++)
            {
                // fixed on the fixed-size field yields a pointer to its bytes inside the pinned
                // array element.
                fixed (byte* address = resultsArray[i].DeviceAdress)
                {
                    int length = 0;
                    // The scan stops at the first zero byte or at cDeviceAdressArraySize, so a
                    // field with no terminator is read as all 16 bytes and never beyond.
                    while (length < cDeviceAdressArraySize && address[length] != 0)
                    {
                        length++;
                    }
                    results[i] = new PylonGigEActionCommandResult_t();
                    // Decodes exactly length bytes as ASCII: a zero byte at index 11 gives an
                    // 11-character string, and a zero first byte gives an empty string.
                    results[i].DeviceAddress = System.Text.Encoding.ASCII.GetString(address, length);
                    // Status is copied unchanged from the native answer.
                    results[i].Status = resultsArray[i].Status;
                }
            }
            // False tells the caller that cnt was larger than the array could hold.
            return allCopied;
        }

        static private void AssignAviCompressionOptionsEx(ref PylonAviCompressionOptions_t lhs, PylonAviCompressionOptionsInternal rhs, ref PylonBuffer<byte> formatBuffer, ref PylonBuffer<byte> parmsBuffer)
        {
            // Scalar fields are copied back from the native struct, so values the native open
            // changed reach the caller.
            lhs.hParentWindow = rhs.hParentWindow;
            // Any nonzero byte maps to true for both dialog flags.
            lhs.showDialog = rhs.showDialog != 0;
            lhs.userDialogReturnOk = rhs.userDialogReturnOk != 0;
            lhs.autoKeyFrameInsertionRate = rhs.autoKeyFrameInsertionRate;

            lhs.fccType = rhs.fccType;
            lhs.fccHandler = rhs.fccHandler;
            lhs.dwKeyFrameEvery = rhs.dwKeyFrameEvery;
            lhs.dwQuality = rhs.dwQuality;
            lhs.dwBytesPerSecond = rhs.dwBytesPerSecond;
            lhs.dwFlags = rhs.dwFlags;

            // get data from pylon buffer and assign bytearray
            if (rhs.cbFormat == 0)
            {
                // A zero size means no format data, whatever the pointer holds.
                lhs.formatBuffer = null;
            }
            else if (formatBuffer == null || !(formatBuffer.Pointer == rhs.lpFormat))
            {
                // if we didn't updated it before
                lhs.formatBuffer = new byte[rhs.cbFormat];
                // Copies when there was no temporary buffer or the native side now points
                // somewhere else; a cbFormat of 40 with a new pointer yields a 40-byte array. When
                // the pointer still matches, lhs.formatBuffer is left as it was.
                System.Runtime.InteropServices.Marshal.Copy(rhs.lpFormat, lhs.formatBuffer, 0, (int)rhs.cbFormat);
            }
            // The temporary buffer is disposed and its ref cleared on every path, so no pointer
            // into it may be used after this.
            if (formatBuffer != null)
            {
                formatBuffer.Dispose();
                formatBuffer = null;
            }

            // Parameter data follows the same three cases as format data: empty, replaced by the
            // native side, or unchanged.
            if (rhs.cbParms == 0)
            {
                lhs.parmsBuffer = null;
            }
            else if (parmsBuffer == null || !(parmsBuffer.Pointer == rhs.lpParms))
            {
                lhs.parmsBuffer = new byte[rhs.cbParms];
                // Copies cbParms bytes from the native pointer into a new managed array.
                System.Runtime.InteropServices.Marshal.Copy(rhs.lpParms, lhs.parmsBuffer, 0, (int)rhs.cbParms);
            }
            if (parmsBuffer != null)
            {
                // Disposed and cleared on every path, like the format buffer.
                parmsBuffer.Dispose();
                parmsBuffer = null;
            }

            // Copied last, matching the field order of the struct.
            lhs.dwInterleaveEvery = rhs.dwInterleaveEvery;
        }

        static private PylonAviCompressionOptionsInternal CreateAviCompressionOptions(PylonAviCompressionOptions_t optionsIn, out PylonBuffer<byte> formatBuffer, out PylonBuffer<byte> parmsBuffer)
        {
            // Starts from a zeroed struct, then copies each field of the public options in native
            // order.
            PylonAviCompressionOptionsInternal optionsOut = new PylonAviCompressionOptionsInternal();
            optionsOut.hParentWindow = optionsIn.hParentWindow;
            // Both flags become 1 or 0 bytes.
            optionsOut.showDialog = (byte)(optionsIn.showDialog ? 1 : 0);
            optionsOut.userDialogReturnOk = (byte)(optionsIn.userDialogReturnOk ? 1 : 0);
            optionsOut.autoKeyFrameInsertionRate = optionsIn.autoKeyFrameInsertionRate;

            optionsOut.fccType = optionsIn.fccType;
            optionsOut.fccHandler = optionsIn.fccHandler;
            optionsOut.dwKeyFrameEvery = optionsIn.dwKeyFrameEvery;
            optionsOut.dwQuality = optionsIn.dwQuality;
            optionsOut.dwBytesPerSecond = optionsIn.dwBytesPerSecond;
            optionsOut.dwFlags = optionsIn.dwFlags;

            // A null managed array gives a zero pointer and a size of 0, and no temporary buffer
            // is made.
            if (optionsIn.formatBuffer == null)
            {
                formatBuffer = null;
                optionsOut.lpFormat = System.IntPtr.Zero;
                optionsOut.cbFormat = 0;
            }
            else
            {
                // this buffer is used as store for the format data
                formatBuffer = new PylonBuffer<byte>(optionsIn.formatBuffer);
                // Pointer and size come from the new PylonBuffer, which is handed back through out
                // so the caller keeps it alive across the native call and disposes it afterward.
                optionsOut.lpFormat = formatBuffer.Pointer;
                optionsOut.cbFormat = formatBuffer.SizeByte;
            }

            if (optionsIn.parmsBuffer == null)
            {
                parmsBuffer = null;
                optionsOut.lpParms = System.IntPtr.Zero;
                optionsOut.cbParms = 0;
            }
            else
            {
                // Same handling for parameter data as for format data.
                parmsBuffer = new PylonBuffer<byte>(optionsIn.parmsBuffer);
                optionsOut.lpParms = parmsBuffer.Pointer;
                optionsOut.cbParms = parmsBuffer.SizeByte;
            }

            // Copied last, matching the native field order.
            optionsOut.dwInterleaveEvery = optionsIn.dwInterleaveEvery;
            // Returned by value; the caller passes it by ref to the native open so changes can be
            // read back.
            return optionsOut;
        }
    }
}
