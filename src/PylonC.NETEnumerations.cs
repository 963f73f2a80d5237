using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace PylonC.NET
{
    #region Enumeration Mapping

    public enum EPylonGigEActionCommandStatus
    {
        PylonGigEActionCommandStatus_Ok                  =  0,
        PylonGigEActionCommandStatus_NoRefTime           = -0x1EFE7FED,
        /// <summary>
        /// Derived from NoRefTime rather than written out. NoRefTime + 1 is skipped, so Overflow is
        /// NoRefTime + 2 and ActionLate is NoRefTime + 3. Changing NoRefTime shifts both.
        /// </summary>
        PylonGigEActionCommandStatus_Overflow            =  PylonGigEActionCommandStatus_NoRefTime + 2,
        PylonGigEActionCommandStatus_ActionLate          =  PylonGigEActionCommandStatus_Overflow +1
    }

    public enum EPylonGrabStatus
    {
        /// <summary>
        /// Idle takes 0 implicitly and the later members count up from it, so inserting a member
        /// renumbers every state after it.
        /// </summary>
        UndefinedGrabStatus = -1,
        Idle,
        Queued,
        Grabbed,
        Canceled,
        Failed
    }

    public enum EPylonPixelType
    {
        PixelType_Undefined = -1,
        PixelType_Mono8 = 0x01080001,
        PixelType_Mono8signed = 0x01080002,
        PixelType_Mono10 = 0x01100003,
        PixelType_Mono10packed = 0x010C0004,
        PixelType_Mono10p = 0x010A0046,
        PixelType_Mono12 = 0x01100005,
        PixelType_Mono12packed = 0x010C0006,
        PixelType_Mono12p = 0x010C0047,
        PixelType_Mono16 = 0x01100007,
        PixelType_BayerGR8 = 0x01080008,
        PixelType_BayerRG8 = 0x01080009,
        PixelType_BayerGB8 = 0x0108000A,
        PixelType_BayerBG8 = 0x0108000B,
        PixelType_BayerGR10 = 0x0110000C,
        PixelType_BayerRG10 = 0x0110000D,
        PixelType_BayerGB10 = 0x0110000E,
        PixelType_BayerBG10 = 0x0110000F,
        PixelType_BayerGR12 = 0x01100010,
        PixelType_BayerRG12 = 0x01100011,
        PixelType_BayerGB12 = 0x01100012,
        PixelType_BayerBG12 = 0x01100013,
        PixelType_RGB8packed = 0x02180014,
        PixelType_BGR8packed = 0x02180015,
        PixelType_RGBA8packed = 0x02200016,
        PixelType_BGRA8packed = 0x02200017,
        PixelType_RGB10packed = 0x02300018,
        PixelType_BGR10packed = 0x02300019,
        PixelType_RGB12packed = 0x0230001A,
        PixelType_BGR12packed = 0x0230001B,
        PixelType_RGB16packed = 0x02300033,
        PixelType_BGR10V1packed = 0x0220001C,
        PixelType_BGR10V2packed = 0x0220001D,
        PixelType_YUV411packed = 0x020C001E,
        PixelType_YUV422packed = 0x0210001F,
        PixelType_YUV444packed = 0x02180020,
        PixelType_RGB8planar = 0x02180021,
        PixelType_RGB10planar = 0x02300022,
        PixelType_RGB12planar = 0x02300023,
        PixelType_RGB16planar = 0x02300024,
        PixelType_YUV422_YUYV_Packed = 0x2100032,   
        /// <summary>
        /// This value is above int.MaxValue, so unchecked is needed to store it in the int-based
        /// enum. The stored member is therefore negative.
        /// </summary>
        PixelType_YUV444planar = unchecked ((int)0x82180044),
        PixelType_YUV422planar = 0x02100042,
        PixelType_YUV420planar = 0x020C0040,         
        PixelType_YCbCr422_8_YY_CbCr_Semiplanar = 0x02100113,
        PixelType_YCbCr420_8_YY_CbCr_Semiplanar = 0x020C0112,
        PixelType_BayerGR12Packed = 0x010C002A,
        PixelType_BayerRG12Packed = 0x010C002B,
        PixelType_BayerGB12Packed = 0x010C002C,
        PixelType_BayerBG12Packed = 0x010C002D,
        PixelType_BayerGR10p = 0x010A0056,
        PixelType_BayerRG10p = 0x010A0058,
        PixelType_BayerGB10p = 0x010A0054,
        PixelType_BayerBG10p = 0x010A0052,
        PixelType_BayerGR12p = 0x010C0057,
        PixelType_BayerRG12p = 0x010C0059,
        PixelType_BayerGB12p = 0x010C0055,
        PixelType_BayerBG12p = 0x010C0053,
        PixelType_BayerGR16 = 0x0110002E,
        PixelType_BayerRG16 = 0x0110002F,
        PixelType_BayerGB16 = 0x01100030,
        PixelType_BayerBG16 = 0x01100031,
        PixelType_RGB12V1packed = 0x02240034,
        /// <summary>
        /// This also needs unchecked to fit into int, and it is stored as a negative value.
        /// </summary>
        PixelType_Double = unchecked ((int)0x81300100) 
    }


    public enum EPylonPayloadType
    {
        /// <summary>
        /// Undefined is -1, so it cannot collide with Image, which is 0.
        /// </summary>
        PayloadType_Undefined = -1,
        PayloadType_Image     =  0x0000,    /*!< An image payload.    */
        PayloadType_RawData   =  0x0001,    /*!< Raw device-specific data.    */
        PayloadType_File      =  0x0002,    /*!< A file.    */
        PayloadType_ChunkData =  0x0003,    /*!< Chunk data information. The chunk data is already contained within the image payload.    */
        /* 0x8000 - reserved for GigE Vision Payload types.    */
        PayloadType_DeviceSpecific = 0x8000,
    }

    /// <summary>
    /// Members are numbered implicitly from 0, so their order is part of the value each one
    /// carries.
    /// </summary>
    public enum EPylonKeyFrameSelection
    {
       KeyFrameSelection_NoKeyFrame,            /*!< 'Key frame' selection for movies is disabled for this frame. */
       KeyFrameSelection_KeyFrame,              /*!< 'Key frame' selection for movies is enabled for this frame. */
       KeyFrameSelection_Auto                   /*!< 'Key frame' selection is automatically performed for this frame. */
    }

     
    public enum EPylonImageFileFormat
    {
        ImageFileFormat_Bmp = 0,    /*!< The Windows Bitmap file format. */
        ImageFileFormat_Tiff = 1,   /*!< The Tagged Image File Format. */
        ImageFileFormat_Jpeg = 2,   /*!< The Joint Photographic Experts Group format. Select 100 for a maximum quality. */
        ImageFileFormat_Png = 3,    /*!< The Portable Network Graphics format. */
        ImageFileFormat_Raw = 4,    /*!< The Raw format. No header is stored. Big-Endian byte order is used. */
    }

	public enum EPylonImageOrientation
	{
		ImageOrientation_TopDown,   /*!< The image memory is laid out from top to bottom. */
		ImageOrientation_BottomUp   /*!< The image memory is laid out from bottom to top. */
	}

    /// <summary>
    /// Commands the window to appear
    /// </summary>
    public enum EPylonShowWindow
    {
        EPylonShowWindow_SW_HIDE = 0,
        EPylonShowWindow_SW_SHOWNORMAL = 1,
        EPylonShowWindow_SW_SHOWMINIMIZED = 2,
        EPylonShowWindow_SW_SHOWMAXIMIZED = 3,
        EPylonShowWindow_SW_SHOWNOACTIVATE = 4,
        EPylonShowWindow_SW_SHOW = 5,
        EPylonShowWindow_SW_MINIMIZE = 6,
        EPylonShowWindow_SW_SHOWMINNOACTIVE = 7,
        EPylonShowWindow_SW_SHOWNA = 8,
        EPylonShowWindow_SW_RESTORE = 9,
        EPylonShowWindow_SW_SHOWDEFAULT = 10,
        EPylonShowWindow_SW_FORCEMINIMIZE = 11
    }

    public enum EGenApiFileAccessMode
    {
        GenApiFileReadAccess,
        GenApiFileWriteAccess
    }

    /// <summary>
    /// The node kinds are numbered implicitly from 0 in declaration order, and only the unknown
    /// marker is pinned at -1. Reordering would change the numbers.
    /// </summary>
    public enum EGenApiNodeType
    {
        IntegerNode,
        BooleanNode,
        FloatNode,
        CommandNode,
        StringNode,
        EnumerationNode,
        EnumEntryNode,
        Category,
        _UnknownNodeType = -1
    }

    public enum EGenApiNameSpace
    {
        Custom,
        Standard,
        _UndefinedNameSpace = -1
    }
    public enum EGenApiVisibility
    {
        Beginner,
        Expert,
        Guru,
        Invisible,
        _UndefinedVisibility = -1
    }
    /// <summary>
    /// Each access mode gets its value from its position, so NI is 0 and RW is 4.
    /// </summary>
    public enum EGenApiAccessMode
    {
        NI,
        NA,
        WO,
        RO,
        RW,
        _UndefinedAccesMode = -1
    }
    public enum EGenApiCachingMode
    {
        NoCache,
        WriteThrough,
        WriteAround,
        _UndefinedCachingMode = -1
    }
    public enum EGenApiRepresentation
    {
        Linear,
        Logarithmic,
        Boolean,
        PureNumber,
        HexNumber,
        _UndefinedRepresentation = -1
    }

    /// <summary>
    /// Alerted is -1, so it sits apart from the non-negative timeout, signaled and abandoned
    /// results.
    /// </summary>
    public enum EPylonWaitExResult
    {
        /// <summary>
        /// Zero means the time-out elapsed, so a zero result is not a success.
        /// </summary>
        waitex_timeout = 0, ///< The time-out interval elapsed, and the event object is not signaled.
        waitex_signaled = 1, ///< The event object was signaled.
        waitex_abandoned = 2, ///< The wait was abandoned.
        waitex_alerted = -1 ///< The wait ended because a user-mode APC was queued to the thread. 
    }

    #endregion

    #region Internal Structures

    /// <summary>
    /// Field order and sizes set the struct layout. The buffer takes the first 576 bytes and
    /// ErrorCode follows it, so reordering or resizing either one changes what native code reads.
    /// </summary>
    internal unsafe struct PylonEventResultInternal_t
    {
        /// <summary>
        /// This size is fixed by the layout exchanged with native code, not by the contents of any
        /// single event.
        /// </summary>
        internal const int EventBufferSize = 576;
        /// <summary>
        /// A fixed buffer keeps the bytes inline in the struct, which is why the struct has to be
        /// declared unsafe.
        /// </summary>
        public fixed byte Buffer[EventBufferSize];
        public UInt32 ErrorCode;
    }

	/// <summary>
	/// This struct holds a single Int32, so its layout is just that one field.
	/// </summary>
	internal unsafe struct PylonImagePersistenceOptionsInternal_t
	{ 
		public Int32 quality;
	}

    #endregion

}
