/*
 * Checks runtime start-up and shutdown, plus argument and handle rules that hold without any
 * native call. Tests that need the runtime call Initialize and Terminate themselves, each in a
 * balanced pair.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace PylonC.NET.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The HResult expected from a call made while the runtime is not initialized.
        /// </summary>
        const int NotInitialized = unchecked((int)0xC2000002);

        [Fact]
        public void InitializeNestsAndACallAfterTheLastTerminateFails()
        {
            Pylon.Initialize();
            Pylon.Initialize();
            // The runtime counts nested calls, so it still answers after one Terminate of two
            // Initialize calls.
            Pylon.Terminate();
            Assert.Equal(2u, Pylon.EnumerateDevices());
            Pylon.Terminate();
            var e = Assert.Throws<COMException>(() => Pylon.EnumerateDevices());
            Assert.Equal(NotInitialized, e.HResult);
            Assert.Contains("not initialized", GenApi.GetLastErrorMessage());
            // The detail names the native function that failed.
            Assert.Contains("PylonEnumerateDevices", GenApi.GetLastErrorDetail());
        }

        [Fact]
        public void InitializeKeepsCheckingTheInstallationUntilTheRuntimeLoads()
        {
            // PYLONC_ROOT is set, but no runtime library lies under it here, so the load fails.
            Pylon.Initialize();
            // This first pair succeeds while PYLONC_ROOT is still set.
            Pylon.Terminate();
            string root = Environment.GetEnvironmentVariable("PYLONC_ROOT");
            Environment.SetEnvironmentVariable("PYLONC_ROOT", null);
            try
            {
                Assert.Contains("PYLONC_ROOT", Assert.Throws<Exception>(() => Pylon.Initialize()).Message);
                // A second attempt fails again, so the failed load is checked anew each time
                // rather than remembered.
                Assert.Throws<Exception>(() => Pylon.Initialize());
            }
            finally
            {
                // Restores the variable in finally, so later tests see it even if an assertion
                // fails.
                Environment.SetEnvironmentVariable("PYLONC_ROOT", root);
            }
            // Both failed attempts left the runtime uninitialized.
            Assert.Throws<COMException>(() => Pylon.EnumerateDevices());
        }

        [Fact]
        public void ActionCommandArgumentsAreCheckedBeforeTheNativeCall()
        {
            // Not initialized: a native call would throw a COMException instead.
            PylonGigEActionCommandResult_t[] results = null;
            var e = Assert.Throws<Exception>(() => Pylon.GigEIssueActionCommand(1, 1, 1, "255.255.255.255", 100, 0, ref results));
            Assert.Contains("NumResults", e.Message);
            // Checked with each argument bad in turn, once with NumResults zero and once with
            // TimeoutMs zero.
            e = Assert.Throws<Exception>(() => Pylon.GigEIssueActionCommand(1, 1, 1, "255.255.255.255", 0, 2, ref results));
            Assert.Contains("TimeoutMs", e.Message);
            e = Assert.Throws<Exception>(() => Pylon.GigEIssueScheduledActionCommand(1, 1, 1, 5, "255.255.255.255", 100, 0, ref results));
            Assert.Contains("NumResults", e.Message);
            e = Assert.Throws<Exception>(() => Pylon.GigEIssueScheduledActionCommand(1, 1, 1, 5, "255.255.255.255", 0, 2, ref results));
            Assert.Contains("TimeoutMs", e.Message);
            // No check that failed wrote anything to the ref array.
            Assert.Null(results);
        }

        [Fact]
        public void BufferSizesRoundUpToWholeElementsOnlyWhenGivenInBytes()
        {
            // The byte count is rounded up to whole elements: 10 bytes is 3 ints (2.5 rounded up)
            // or 5 ushorts; passing false takes 10 as an element count.
            Assert.Equal(3, new PylonBuffer<int>(10, true).Array.Length);
            Assert.Equal(10, new PylonBuffer<int>(10, false).Array.Length);
            Assert.Equal(5, new PylonBuffer<ushort>(10, true).Array.Length);
            // A long buffer and a double array are both refused.
            Assert.Throws<Exception>(() => new PylonBuffer<long>(8, true));
            Assert.Throws<Exception>(() => new PylonBuffer<double>(new double[2]));
            var buffer = new PylonBuffer<byte>(new byte[4]);
            Assert.NotEqual(IntPtr.Zero, buffer.Pointer);
            buffer.Dispose();
            // A second Dispose is allowed, and afterwards both the pointer and the array are
            // cleared.
            buffer.Dispose();
            Assert.Equal(IntPtr.Zero, buffer.Pointer);
            Assert.Null(buffer.Array);
        }

        [Fact]
        public void HandlesCompareByClassAndValue()
        {
            // Default handles of one class are equal, handles of different classes never are, and
            // a handle is never equal to null.
            Assert.True(new NODE_HANDLE() == new NODE_HANDLE());
            Assert.False(new NODE_HANDLE().Equals(new NODEMAP_HANDLE()));
            Assert.True((HandleBase)new NODE_HANDLE() != new NODEMAP_HANDLE());
            Assert.False(new NODE_HANDLE() == null);
            Pylon.Initialize();
            try
            {
                Pylon.EnumerateDevices();
                var first = Pylon.CreateDeviceByIndex(0);
                var second = Pylon.CreateDeviceByIndex(0);
                Assert.True(first.IsValid);
                // Two handles created for the same index are distinct.
                Assert.True(first != second);
                Pylon.DestroyDevice(second);
                second.SetInvalid();
                Assert.False(second.IsValid);
                // SetInvalid makes a handle equal to a default handle of the same class.
                Assert.True(second == new PYLON_DEVICE_HANDLE());
                Pylon.DestroyDevice(first);
            }
            finally
            {
                Pylon.Terminate();
            }
        }
    }
}
