using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PylonC.NET
{
    /// <summary>
    /// Handle for a buffer which is passed with the callback to the user.
    /// </summary>
    public class PYLON_STREAMBUFFER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a chunk parser within a grab result.
    /// </summary>
    public class PYLON_CHUNKPARSER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a Pylon device.
    /// </summary>
    public class PYLON_DEVICE_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a camera device callback
    /// </summary>
    public class PYLON_DEVICECALLBACK_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a device information data set which can be obtained from a device.
    /// </summary>
    public class PYLON_DEVICE_INFO_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for an event grabber.
    /// </summary>
    public class PYLON_EVENTGRABBER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for an event adapter.
    /// </summary>
    public class PYLON_EVENTADAPTER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a format converter instance, passed to PylonConverterConvertTo() or
    /// PylonConverterConvertToBuffer().
    /// </summary>
    public class PYLON_FORMAT_CONVERTER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for an image format converter instance.
    /// </summary>
    public class PYLON_IMAGE_FORMAT_CONVERTER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for an avi writer instance, passed to PylonAviWriterPreopen(), 
    /// PylonAviWriterIsOpen(), PylonAviWriterClose(), PylonAviWriterGetPars(),
    /// PylonAviWriterPushImage() or PylonAviWriterGetStatistics().
    /// </summary>
    public class PYLON_AVI_WRITER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a stream grabber instance.
    /// </summary>
    public class PYLON_STREAMGRABBER_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a waitable object.
    /// </summary>
    public class PYLON_WAITOBJECT_HANDLE : HandleBase { }

    /// <summary>
    /// Handle for a waitable objects.
    /// </summary>
    public class PYLON_WAITOBJECTS_HANDLE : HandleBase { }

    /// <summary>
    /// Base class for handles.
    /// Contains the handle as an IntPtr and manages validity and equality/inequality.
    /// </summary>
    public class HandleBase
    {
        internal HandleBase()
        {

        }
        internal HandleBase(System.IntPtr handleAsIntPtr)
        {
            handle = handleAsIntPtr;
        }
        /// <summary>
        /// A zero value means no native object; IsValid and SetInvalid depend on this rule.
        /// </summary>
        internal System.IntPtr handle = IntPtr.Zero;
        public bool IsValid
        {
            get
            {
                return (handle != IntPtr.Zero);
            }
        }
        public override bool Equals(object rhs)
        {
            if (rhs == null)
            {
                return false;
            }
            // Handles of different handle classes never compare equal, even with the same native
            // value.
            if (rhs.GetType() != this.GetType())
            {
                return false;
            }
            return ((rhs is HandleBase) && (handle == ((HandleBase)rhs).handle));
        }
        /// <summary>
        /// Two null references are equal; a null and a non-null handle are not. The casts to object
        /// keep this check from calling the operator recursively.
        /// </summary>
        public static bool operator ==(HandleBase lhs, HandleBase rhs)
        {
            if (System.Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }
            if (((object)lhs == null) || ((object)rhs == null))
            {
                return false;
            }
            return lhs.Equals(rhs);
        }
        public static bool operator !=(HandleBase lhs, HandleBase rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Hash follows the raw value only, which is consistent with Equals, since equal handles
        /// share a value.
        /// </summary>
        public override int GetHashCode()
        {
            return handle.GetHashCode();
        }

        /// <summary>
        /// Returns the value of a Handle cast to an integer value.
        /// Not for general use, as the conversion does not handle always 32vs 64bit systems.
        /// </summary>
        public Int64 ToInt()
        {
            // The value is widened to 64 bits, so FromInt can rebuild the same handle on 32 and 64
            // bit processes.
            return handle.ToInt64();
        }

        /// <summary>
        /// Sets a Handle to IsValid==false
        /// </summary>
        public void SetInvalid()
        {
            handle = System.IntPtr.Zero;
        }

        /// <summary>
        /// reconstructs the Handle from an int value, analogous to ToInt() (which should not be used in applications)
        /// </summary>
        protected void FromInt(Int64 handleAsInt)
        {
            handle = new System.IntPtr(handleAsInt);
        }
    }

    /// <summary>
    /// Manages memory allocation for locked MANAGED memory regions and frees them via IDisposable.
    /// Like Fixed() Statement in C#, but works also for non-local memory, e.g. class objects, and can
    /// be reliably used in callbacks from unmanaged code. Works for all kinds of parameter types.
    /// </summary>
    public class PylonBuffer<T> : IDisposable
    {
        private T[] m_array;
        private GCHandle m_handle;
        private IntPtr m_ptr;
        private UInt32 m_elementSize;

        /// <summary>
        /// The finalizer releases the pin when Dispose was never called, so an undisposed buffer
        /// stays pinned until collection.
        /// </summary>
        ~PylonBuffer()
        {
            Dispose();
        }

        public T[] Array
        {
            get
            {
                return m_array;
            }
        }

        public IntPtr Pointer
        {
            get
            {
                return m_ptr;
            }
        }

        internal UInt32 SizeByte
        {
            get
            {
                // Byte count is elements times element size; the product is UInt32 and can wrap
                // for very large arrays.
                return (UInt32)m_array.Length * m_elementSize;
            }
        }

        /// <summary>
        /// Only 1, 2 and 4 byte integer types are accepted; any other T throws, so both
        /// constructors fail before allocating or pinning anything.
        /// </summary>
        private UInt32 GetElementSize()
        {
            UInt32 elementSize = 1;
            if (typeof(T) == typeof(sbyte))
            {
                elementSize = 1;
            }
            else if (typeof(T) == typeof(byte))
            {
                elementSize = 1;
            }
            else if (typeof(T) == typeof(short))
            {
                elementSize = 2;
            }
            else if (typeof(T) == typeof(ushort))
            {
                elementSize = 2;
            }
            else if (typeof(T) == typeof(Int32))
            {
                elementSize = 4;
            }
            else if (typeof(T) == typeof(UInt32))
            {
                elementSize = 4;
            }
            else
            {
                throw new System.Exception("Array element type is not supported, try SByte, Byte, Int16, UInt16, Int32, or UInt32.");
            }
            return elementSize;
        }

        /// <summary>
        /// Constructor allocating a new buffer (array) with the given number of ELEMENTS.
        /// </summary>
        /// <param name="size">For sizeInByte=true a buffer of the given Size in bytes is allocated. The size might be slightly larger than that for allowing the size in bytes to contain whole element type elements.
        /// For sizeInByte=false exactly the given Size elements are allocated, but the byte-size might be larger due to the element size > 1.</param>
        /// <param name="sizeInByte">see above for description</param>
        public PylonBuffer(UInt32 size, bool sizeInByte)
        {
            m_elementSize = GetElementSize();

            // Element count rounds the byte size up to whole elements, e.g. 10 bytes of Int32
            // gives 2 full elements plus 1 extra, so 3 elements (12 bytes), never fewer bytes than
            // asked.
            UInt32 actualSize = size / m_elementSize;
            int extraElem = ((size % m_elementSize) > 0) ? 1 : 0;

            UInt32 allocSize = actualSize + (UInt32)extraElem;
            // With sizeInByte false the rounding is ignored and size is taken as the element
            // count, so 10 Int32 elements give 40 bytes.
            UInt32 allocSizeEl = sizeInByte ? allocSize : size;
            m_array = new T[allocSizeEl];
            // The array is pinned for the lifetime of this object so native code can write through
            // Pointer while the garbage collector runs; the pin is only released by Dispose.
            m_handle = GCHandle.Alloc(m_array, GCHandleType.Pinned);
            m_ptr = m_handle.AddrOfPinnedObject();
        }

        /// <summary>
        /// Constructor wrapping an existing array.
        /// </summary>
        public PylonBuffer(T[] array)
        {
            // The wrapped array is pinned in place, not copied, so writes by native code show up
            // in the caller's array.
            m_elementSize = GetElementSize();
            m_array = array;
            m_handle = GCHandle.Alloc(m_array, GCHandleType.Pinned);
            m_ptr = m_handle.AddrOfPinnedObject();
        }

        #region IDisposable Members

        /// <summary>
        /// Free a PylonBuffer.
        /// </summary>
        public void Dispose()
        {
            // Dispose may run twice, from user code and from the finalizer; the IsAllocated check
            // keeps the second call from freeing the handle again.
            if (m_handle.IsAllocated)
            {
                m_handle.Free();
            }
            m_ptr = IntPtr.Zero;
            // After Dispose, Array is null and Pointer is zero, and SizeByte would throw because
            // it reads m_array.Length.
            m_array = null;
        }

        #endregion
    }

    internal static class DeviceHandleToObject
    {
        /// <summary>
        /// The key is a pair of native pointers and the value is the managed object tied to them;
        /// access goes through map_lock, since native callbacks may arrive on other threads.
        /// </summary>
        internal static Dictionary<KeyValuePair<IntPtr, IntPtr>, System.Object> map = new Dictionary<KeyValuePair<IntPtr, IntPtr>, System.Object>();
        internal static System.Object map_lock = new System.Object();
    }

}
