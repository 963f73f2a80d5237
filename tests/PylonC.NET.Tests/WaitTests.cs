/*
 * Checks the Pylon wait objects without initializing the runtime: single objects, sets of them,
 * wrapping a Win32 handle, and the error codes for stale handles, unknown Win32 handles and an
 * over-full set. Each test creates its objects and destroys them at the end. The error cases
 * compare the COMException HResult with the two constants. Timed waits are checked with a
 * Stopwatch, allowing a margin either side.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace PylonC.NET.Tests
{
    // Wait objects work without Pylon.Initialize, so these tests do not derive from Runtime.
    public class WaitTests
    {
        /// <summary>
        /// Raised for destroyed or unknown handles, and for an add beyond a set's capacity.
        /// </summary>
        const int InvalidHandle = unchecked((int)0xC2000001);
        const int OutOfRange = unchecked((int)0xC2000005);

        [Fact]
        public void AWaitObjectStaysSignaledUntilReset()
        {
            var w = Pylon.WaitObjectCreate();
            Assert.True(Pylon.WaitObjectIsValid(w));
            Assert.False(Pylon.WaitObjectWait(w, 0));
            Pylon.WaitObjectSignal(w);
            // A zero-timeout wait succeeds twice in a row, so waiting does not clear the signal;
            // only WaitObjectReset does.
            Assert.True(Pylon.WaitObjectWait(w, 0));
            Assert.Equal(EPylonWaitExResult.waitex_signaled, Pylon.WaitObjectWaitEx(w, 0, true));
            Pylon.WaitObjectReset(w);
            var clock = Stopwatch.StartNew();
            Assert.False(Pylon.WaitObjectWait(w, 50));
            // The lower bound of 45 leaves 5 ms of slack below the 50 ms timeout.
            Assert.True(clock.ElapsedMilliseconds >= 45);
            Assert.Equal(EPylonWaitExResult.waitex_timeout, Pylon.WaitObjectWaitEx(w, 10, false));
            Pylon.WaitObjectDestroy(w);
        }

        [Fact]
        public async Task ASignalFromAnotherThreadEndsAWait()
        {
            var w = Pylon.WaitObjectCreate();
            var clock = Stopwatch.StartNew();
            var signaler = Task.Run(async () => { await Task.Delay(100); Pylon.WaitObjectSignal(w); });
            Assert.True(Pylon.WaitObjectWait(w, 10000));
            // The signal comes after 100 ms from a pool thread; an elapsed time of 90 to 5000 ms
            // shows the wait ended on it rather than on the 10 s timeout.
            Assert.InRange(clock.ElapsedMilliseconds, 90, 5000);
            await signaler;
            Pylon.WaitObjectDestroy(w);
        }

        [Fact]
        public void SetsWaitForAllOrForTheLowestSignaledIndex()
        {
            var ws = Pylon.WaitObjectsCreate();
            var w = new PYLON_WAITOBJECT_HANDLE[3];
            for (int i = 0; i < 3; i++)
            {
                w[i] = Pylon.WaitObjectCreate();
                // Add returns the position in the set, counting from 0 in the order of adding.
                Assert.Equal((uint)i, Pylon.WaitObjectsAdd(ws, w[i]));
            }
            uint index;
            Assert.False(Pylon.WaitObjectsWaitForAny(ws, 10, out index));
            Pylon.WaitObjectSignal(w[2]);
            Pylon.WaitObjectSignal(w[1]);
            Assert.True(Pylon.WaitObjectsWaitForAny(ws, 0, out index));
            // With objects 1 and 2 signaled, the lowest index, 1, is reported.
            Assert.Equal(1u, index);
            // Fails while w[0] is still unsignaled.
            Assert.False(Pylon.WaitObjectsWaitForAll(ws, 10));
            Assert.Equal(EPylonWaitExResult.waitex_timeout, Pylon.WaitObjectsWaitForAllEx(ws, 0, false));
            Pylon.WaitObjectSignal(w[0]);
            Assert.True(Pylon.WaitObjectsWaitForAll(ws, 0));
            Assert.Equal(EPylonWaitExResult.waitex_signaled, Pylon.WaitObjectsWaitForAllEx(ws, 0, false));
            Pylon.WaitObjectReset(w[0]);
            Pylon.WaitObjectReset(w[1]);
            Assert.Equal(EPylonWaitExResult.waitex_signaled, Pylon.WaitObjectsWaitForAnyEx(ws, 0, out index, true));
            // After resetting 0 and 1 only object 2 is signaled.
            Assert.Equal(2u, index);
            Pylon.WaitObjectsRemoveAll(ws);
            // RemoveAll empties the set, so indexes start at 0 again.
            Assert.Equal(0u, Pylon.WaitObjectsAdd(ws, w[0]));
            Assert.Equal(EPylonWaitExResult.waitex_timeout, Pylon.WaitObjectsWaitForAnyEx(ws, 0, out index, false));
            Pylon.WaitObjectsDestroy(ws);
            foreach (var x in w)
                Pylon.WaitObjectDestroy(x);
        }

        [Fact]
        public void WaitObjectsFromTheW32HandleShareTheEvent()
        {
            var w = Pylon.WaitObjectCreate();
            var h = Pylon.WaitObjectGetW32Handle(w);
            Assert.NotEqual(IntPtr.Zero, h.DangerousGetHandle());
            // true and false give two wrappers around the same event; a signal through dup is seen
            // by w and shared.
            var dup = Pylon.WaitObjectFromW32(h, true);
            var shared = Pylon.WaitObjectFromW32(h, false);
            Pylon.WaitObjectSignal(dup);
            Assert.True(Pylon.WaitObjectWait(w, 0));
            Assert.True(Pylon.WaitObjectWait(shared, 0));
            Pylon.WaitObjectDestroy(w);
            Pylon.WaitObjectReset(shared);
            // With w destroyed, resetting shared still clears dup, so the event outlives the
            // object it came from.
            Assert.False(Pylon.WaitObjectWait(dup, 0));
            Pylon.WaitObjectDestroy(dup);
            Pylon.WaitObjectDestroy(shared);
        }

        [Fact]
        public void StaleHandlesUnknownW32HandlesAndAFullSetFail()
        {
            var w = Pylon.WaitObjectCreate();
            var h = Pylon.WaitObjectGetW32Handle(w);
            Pylon.WaitObjectDestroy(w);
            // Every call on the destroyed object fails with InvalidHandle, including a second
            // destroy, wrapping its old Win32 handle, and wrapping an arbitrary handle value.
            foreach (Action call in new Action[] {
                () => Pylon.WaitObjectSignal(w),
                () => Pylon.WaitObjectWait(w, 0),
                () => Pylon.WaitObjectIsValid(w),
                () => Pylon.WaitObjectDestroy(w),
                () => Pylon.WaitObjectFromW32(h, true),
                () => Pylon.WaitObjectFromW32(new SafeWaitHandle((IntPtr)0x7777, false), false) })
                Assert.Equal(InvalidHandle, Assert.Throws<COMException>(call).HResult);

            var ws = Pylon.WaitObjectsCreate();
            var x = Pylon.WaitObjectCreate();
            for (int i = 0; i < 64; i++)
                Pylon.WaitObjectsAdd(ws, x);
            // One object can be added many times; the 65th add fails with OutOfRange.
            Assert.Equal(OutOfRange, Assert.Throws<COMException>(() => Pylon.WaitObjectsAdd(ws, x)).HResult);
            Pylon.WaitObjectsDestroy(ws);
            // A destroyed set gives InvalidHandle too.
            Assert.Equal(InvalidHandle, Assert.Throws<COMException>(() => Pylon.WaitObjectsWaitForAll(ws, 0)).HResult);
            Pylon.WaitObjectDestroy(x);
        }
    }
}
