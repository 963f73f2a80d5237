using System;

namespace PylonC.NET
{
    #region Grab Helpers and Structures

    /// <summary>
    /// An instance of this structure is passed to the user as grab result.
    /// </summary>
    public class PylonGrabResult_t
    {
        /// <summary>
        /// Status should be checked before the image fields are read; ErrorCode carries the detail
        /// when the grab failed.
        /// </summary>
        public Int32 Context;
        public PYLON_STREAMBUFFER_HANDLE hBuffer;
        public EPylonGrabStatus Status;
        public UInt32 FrameNr;
        public EPylonPayloadType PayloadType;
        public EPylonPixelType PixelType;
        public Int64 TimeStamp;
        public Int32 SizeX;
        public Int32 SizeY;
        public Int32 OffsetX;
        public Int32 OffsetY;
        public Int32 PaddingX;
        public Int32 PaddingY;
        public Int64 PayloadSize;
        public UInt32 ErrorCode;
        public UInt64 BlockID;
    }

    #endregion

    #region Action Command Helpers and Structures

    public class PylonGigEActionCommandResult_t
    {
        public string DeviceAddress;
        public Int32 Status;
    }

    #endregion

    #region Image Persistence Helpers and Structures

    /// <summary>
    /// Options for writing image files.
    /// </summary>
    public class PylonImagePersistenceOptions_t
    {
        public PylonImagePersistenceOptions_t()
        {
            // Quality starts at 90 so that a default options object gives a usable jpeg setting
            // without further input.
            m_options.quality = 90;
        }

        /// <summary>
        /// The options are kept in the internal struct that is passed on as it is; the public
        /// property only reads and writes its quality field.
        /// </summary>
        internal PylonImagePersistenceOptionsInternal_t m_options;

        /// <summary>
        /// Only considered for the jpeg format.
        /// </summary>
        public Int32 Quality
        {
            get
            {
                return m_options.quality;
            }
            set
            {
                m_options.quality = value;
            }
        }
    }

    #endregion

    #region Avi_Compression Options Helpers and data structure

    public class PylonAviCompressionOptions_t
    {
        /// <summary>
        /// Zero means no parent window is given.
        /// </summary>
        public IntPtr hParentWindow = IntPtr.Zero;
        public bool showDialog;

        /// <summary>
        /// This is reported back after the dialog is shown, not set by the caller.
        /// </summary>
        public bool userDialogReturnOk;
        public Int32 autoKeyFrameInsertionRate;
        public UInt32 fccType;
        public UInt32 fccHandler;
        public UInt32 dwKeyFrameEvery;
        public UInt32 dwQuality;
        public UInt32 dwBytesPerSecond;
        public UInt32 dwFlags;
        /// <summary>
        /// The format and parameter blocks are raw bytes handed through as they are, without any
        /// interpretation in this class.
        /// </summary>
        public Byte[] formatBuffer;
        public Byte[] parmsBuffer;
        public UInt32 dwInterleaveEvery;
    }

    #endregion

    #region Event API Helpers and data structure

    /// <summary>
    /// Represents the event result data provided within the event callback.
    /// </summary>
    public class PylonEventResult_t
    {
        // internal member holding the extracted data struct, members are exposed via properties only 
        internal PylonEventResultInternal_t m_eventData;
        /// <summary>
        /// The property is read-only; the event data is filled inside the library and not changed
        /// by the user.
        /// </summary>
        public UInt32 ErrorCode
        {
            get
            {
                return m_eventData.ErrorCode;
            }
        }

    }

    #endregion
}
