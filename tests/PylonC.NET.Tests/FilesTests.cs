/*
 * Checks register access through the device port, camera files, saving and loading feature files,
 * and removal callbacks fired by a device reset. The helpers chain: Write opens a file and leaves
 * it open, ReadAll opens, reads and closes, Set applies name and value pairs in order, and
 * Recorder returns a list that a handler fills. Devices come from CameraTests.Open, imported
 * statically together with HResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using static PylonC.NET.Tests.CameraTests;

namespace PylonC.NET.Tests
{
    public class FilesTests : Runtime
    {
        const int Control = Pylon.cPylonAccessModeControl;
        const EGenApiFileAccessMode R = EGenApiFileAccessMode.GenApiFileReadAccess, W = EGenApiFileAccessMode.GenApiFileWriteAccess;
        static string Message => GenApi.GetLastErrorMessage();
        /// <summary>
        /// Encodes the text as ASCII bytes, one byte per character.
        /// </summary>
        static PylonBuffer<byte> Bytes(string s) => new PylonBuffer<byte>(Encoding.ASCII.GetBytes(s));

        [Fact]
        public void RegistersWrittenThroughThePortReadBack()
        {
            var hDev = Open(0, Control);
            Pylon.DevicePortWrite(hDev, new PylonBuffer<byte>(new byte[] { 1, 2, 3, 4 }), 0x100, 4);
            PylonBuffer<byte> read = null;
            Pylon.DevicePortRead(hDev, ref read, 0x100, 4);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, read.Array);

            var port = GenApi.NodeMapGetNode(Pylon.DeviceGetNodeMap(hDev), "Device");
            var given = new PylonBuffer<byte>(new byte[8]);
            // Reads 6 bytes from 0xFE: the two bytes before 0x100 are zero, then come 1 to 4, and
            // the last two bytes of the 8-byte buffer keep their zeros.
            GenApi.PortRead(port, ref given, 0xFE, 6);
            Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 4, 0, 0 }, given.Array);
            GenApi.PortWrite(port, new PylonBuffer<ushort>(new ushort[] { 0xBEEF }), 0xFFE, 2);
            Pylon.DevicePortRead(Open(0, Pylon.cPylonAccessModeMonitor), ref given, 0xFFE, 2);
            // 0xBEEF is stored low byte first (EF BE), and it is read back through a second,
            // monitor-mode handle.
            Assert.Equal(new byte[] { 0xEF, 0xBE }, given.Array[..2]);
        }

        [Fact]
        public void PortAccessStaysInsideTheRegistersAndItsBuffer()
        {
            var hDev = Open(0, Control);
            var port = GenApi.NodeMapGetNode(Pylon.DeviceGetNodeMap(hDev), "Device");
            var buf = new PylonBuffer<byte>(4, true);
            // 0xFFE + 4 runs past 0x1000, where the register space ends, so the native call fails.
            HResult(() => Pylon.DevicePortRead(hDev, ref buf, 0xFFE, 4));
            Assert.Equal("PylonDevicePortRead failed", GenApi.GetLastErrorDetail());
            HResult(() => GenApi.PortWrite(port, buf, 0x1000, 1));
            // Asking for 5 bytes from a 4-byte buffer throws a plain Exception rather than a
            // COMException.
            Assert.Throws<Exception>(() => Pylon.DevicePortRead(hDev, ref buf, 0, 5));
            Assert.Throws<Exception>(() => GenApi.PortWrite(port, buf, 0, 5));
            HResult(() => Pylon.DevicePortWrite(Open(0, Pylon.cPylonAccessModeMonitor), buf, 0, 4));
            // Writing needs control access, so a monitor-mode opener is refused.
            Assert.Contains("control", Message);
        }

        /// <summary>
        /// Makes one read of up to 4096 bytes and decodes only the n bytes actually read.
        /// </summary>
        static string ReadAll(NODEMAP_HANDLE map, string name)
        {
            var file = GenApi.FileOpen(map, name, R);
            var buf = new PylonBuffer<byte>(4096, true);
            uint n = GenApi.FileRead(file, buf);
            GenApi.FileClose(file);
            return Encoding.ASCII.GetString(buf.Array, 0, (int)n);
        }

        /// <summary>
        /// The caller must close the returned handle.
        /// </summary>
        static GENAPI_FILE_HANDLE Write(NODEMAP_HANDLE map, string name, string text)
        {
            var file = GenApi.FileOpen(map, name, W);
            GenApi.FileWrite(file, Bytes(text), (uint)text.Length);
            return file;
        }

        [Fact]
        public void CameraFilesKeepWhatWasWritten()
        {
            var hDev = Open(0, Control);
            var map = Pylon.DeviceGetNodeMap(hDev);
            Assert.True(GenApi.FilesAreSupported(map));
            // The transport-layer node map has no files.
            Assert.False(GenApi.FilesAreSupported(Pylon.DeviceGetTLNodeMap(hDev)));
            Assert.True(GenApi.FileExists(map, "UserData") && GenApi.FileExists(map, "UserSet1"));
            Assert.False(GenApi.FileExists(map, "UserSet2"));
            GenApi.FileClose(Write(map, "UserData", "bench"));
            GenApi.FileClose(Write(map, "UserSet1", "Width=320"));
            Assert.Equal("bench", ReadAll(map, "UserData"));
            Assert.Equal("Width=320", ReadAll(map, "UserSet1"));
        }

        [Fact]
        public void CameraFilesFollowTheirPositionAndSize()
        {
            var map = Pylon.DeviceGetNodeMap(Open(0, Control));
            var file = Write(map, "UserData", "abcd");
            GenApi.FileWrite(file, Bytes("efgh"), 4);
            // 3 bytes from a 2-byte buffer is refused as a plain Exception, and 4096 bytes is
            // refused by the native call, so neither write changes the file.
            Assert.Throws<Exception>(() => GenApi.FileWrite(file, Bytes("ij"), 3));
            HResult(() => GenApi.FileWrite(file, new PylonBuffer<byte>(4096, true), 4096));
            GenApi.FileClose(file);
            Assert.Equal("abcdefgh", ReadAll(map, "UserData"));

            // Reads go on from the position; opening for write truncates.
            var reader = GenApi.FileOpen(map, "UserData", R);
            // Of the 8 bytes, the first read takes 5 and the next takes the remaining 3.
            Assert.Equal(5u, GenApi.FileRead(reader, new PylonBuffer<byte>(5, true)));
            Assert.Equal(3u, GenApi.FileRead(reader, new PylonBuffer<byte>(5, true)));
            GenApi.FileClose(Write(map, "UserData", ""));
            // A reader opened before the truncation finds nothing left to read.
            Assert.Equal(0u, GenApi.FileRead(reader, new PylonBuffer<byte>(4096, true)));

            HResult(() => GenApi.FileOpen(map, "UserSet9", R));
            Assert.Contains("UserSet9", Message);
            HResult(() => GenApi.FileOpen(Pylon.DeviceGetNodeMap(Open(0, Pylon.cPylonAccessModeMonitor)), "UserData", W));
            Assert.Contains("control", Message);
        }

        /// <summary>
        /// Order matters: a selector value must come before the features it selects.
        /// </summary>
        static void Set(PYLON_DEVICE_HANDLE hDev, params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
                Pylon.DeviceFeatureFromString(hDev, pairs[i], pairs[i + 1]);
        }

        [Fact]
        public void FeatureFilesRestoreTheSavedSettings()
        {
            var hDev = Open(0, Control);
            var map = Pylon.DeviceGetNodeMap(hDev);
            // Leaves TriggerMode On for AcquisitionStart and ends with the selector set to
            // FrameStart.
            string[] saved = { "Width", "320", "Gain", "6.5", "PixelFormat", "Mono12", "DeviceUserID", "left camera",
                               "TriggerSelector", "AcquisitionStart", "TriggerMode", "On", "TriggerSelector", "FrameStart" };
            Set(hDev, saved);
            string path = Path.GetTempFileName();
            Pylon.FeaturePersistenceSave(map, path);
            string text = Pylon.FeaturePersistenceSaveToString(map);
            Assert.Equal(text, File.ReadAllText(path));
            Assert.Contains("\nWidth\t320\n", text);
            // Each line is a name, a tab and a value; every selector entry is followed by its
            // selected features, and the read-only PayloadSize is left out.
            Assert.Contains("\nTriggerSelector\tAcquisitionStart\nTriggerMode\tOn\nTriggerSource\tSoftware\n", text);
            Assert.DoesNotContain("PayloadSize", text);

            foreach (var load in new Action[] { () => Pylon.FeaturePersistenceLoad(map, path, true),
                                                () => Pylon.FeaturePersistenceLoadFromString(map, text, false) })
            {
                // Scrambles every saved value; OffsetX 400 fits only because Width is 160 (160 +
                // 400 ≤ 640).
                Set(hDev, "TriggerSelector", "FrameStart", "TriggerMode", "On", "Width", "160", "OffsetX", "400", "Gain", "0",
                    "PixelFormat", "Mono8", "DeviceUserID", "", "TriggerSelector", "AcquisitionStart", "TriggerMode", "Off");
                load();
                for (int i = 0; i < 8; i += 2)
                    Assert.Equal(saved[i + 1], Pylon.DeviceFeatureToString(hDev, saved[i]));
                // After the load, OffsetX is back to 0, so Width 320 fits again.
                Assert.Equal(0, Pylon.DeviceGetIntegerFeature(hDev, "OffsetX"));
                // The selector ends on FrameStart as saved, while AcquisitionStart keeps its own
                // TriggerMode of On.
                Assert.Equal("FrameStart", Pylon.DeviceFeatureToString(hDev, "TriggerSelector"));
                Assert.Equal("Off", Pylon.DeviceFeatureToString(hDev, "TriggerMode"));
                Set(hDev, "TriggerSelector", "AcquisitionStart");
                Assert.Equal("On", Pylon.DeviceFeatureToString(hDev, "TriggerMode"));
            }
            File.Delete(path);
        }

        [Fact]
        public void FeatureFileLoadFailsNamingTheBadLine()
        {
            var map = Pylon.DeviceGetNodeMap(Open(0, Control));
            void Load(string text, bool verify) => Pylon.FeaturePersistenceLoadFromString(map, text, verify);
            Assert.Equal(unchecked((int)0xC2000007), HResult(() => Load("# comment\nGain\t2\nNoSuchFeature\t1\n", false)));
            Assert.Contains("Line 3 of the feature file names unknown feature 'NoSuchFeature'", Message);
            HResult(() => Load("Gain\tloud", false));
            Assert.Contains("Line 1 of the feature file (Gain = 'loud')", Message);
            // CRLF line ends are accepted, and with verify set, the 322 that is off Width's grid
            // is reported with its line.
            HResult(() => Load("Gain\t1\r\nWidth\t322\r\n", true));
            Assert.Contains("Line 2 of the feature file (Width = '322')", Message);
            HResult(() => Pylon.FeaturePersistenceLoad(map, "no-such-dir/camera.pfs", false));
            Assert.Contains("no-such-dir", Message);
        }

        /// <summary>
        /// Every device handle the handler is called with is appended to the returned list.
        /// </summary>
        static (List<PYLON_DEVICE_HANDLE>, DeviceCallbackHandler) Recorder()
        {
            var seen = new List<PYLON_DEVICE_HANDLE>();
            var handler = new DeviceCallbackHandler();
            handler.CallbackEvent += seen.Add;
            return (seen, handler);
        }

        [Fact]
        public void DeviceResetFiresTheRemovalCallbackWithTheDevice()
        {
            var hDev = Open(0, Control);
            var (seen, handler) = Recorder();
            Pylon.DeviceRegisterRemovalCallback(hDev, handler);
            Pylon.DeviceExecuteCommandFeature(hDev, "DeviceReset");
            // The removal callback receives the same handle that was reset.
            Assert.Equal(new[] { hDev }, seen);
        }

        [Fact]
        public void RemovalCallbacksFollowTheirRegistrations()
        {
            var hDev = Open(0, Control);
            var (seen, handler) = Recorder();
            Pylon.DeviceRegisterRemovalCallback(hDev, handler);
            Pylon.DeviceRegisterRemovalCallback(hDev, handler);
            // Three registrations minus one deregistration leave two for hDev.
            Pylon.DeviceDeregisterRemovalCallback(hDev, Pylon.DeviceRegisterRemovalCallback(hDev, handler));
            // A handler may destroy its device and so drop its other registration.
            var destroyer = new DeviceCallbackHandler();
            destroyer.CallbackEvent += h => { seen.Add(h); try { Pylon.DestroyDevice(h); } catch (Exception) { } };
            var doomed = Pylon.CreateDeviceByIndex(0);
            Pylon.DeviceRegisterRemovalCallback(doomed, destroyer);
            Pylon.DeviceRegisterRemovalCallback(doomed, destroyer);

            Pylon.DeviceExecuteCommandFeature(hDev, "DeviceReset");
            // hDev fires twice and doomed once, because destroying doomed in its first callback
            // dropped its second registration.
            Assert.Equal(3, seen.Count);
            Assert.Equal(2, seen.FindAll(h => h == hDev).Count);
            Assert.Contains(doomed, seen);

            // The reset device now fails with this code, and its message says it was removed.
            Assert.Equal(unchecked((int)0xC200000C), HResult(() => Pylon.DeviceGetNodeMap(hDev)));
            Assert.Contains("removed", Message);
            // The camera is still enumerated, and a fresh open works.
            Assert.Equal(2u, Pylon.EnumerateDevices());
            Assert.True(Pylon.DeviceIsOpen(Open(0, Control)));
        }
    }
}
