/*
 * Exercises the GigE-specific calls of the wrapper against the three cameras that
 * GigEEnumerateAllDevices reports. The first test opens the camera at index 2 and keeps its device
 * info handle, so every assertion reads the same camera while IP forcing, persistent addresses,
 * restarts, broadcasts and remote announcements move it between addresses and the plain
 * EnumerateDevices count rises and falls. The second test arms cameras with Grab to start a frame
 * on Action1. It then issues broadcast, directed and scheduled action commands and uses
 * AssertFrames and AssertAnswers to check which cameras fired and which answered. Bad arguments
 * are checked through CameraTests.HResult and the last GenApi error message.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PylonC.NET.Tests
{
    public class GigETests : Runtime
    {
        /// <summary>
        /// The IP-configuration calls address the camera by this MAC, and the first test reads
        /// their effects from the camera at index 2.
        /// </summary>
        const string Mac = "02:00:00:00:00:03";
        const string Mask = "255.255.255.0";
        /// <summary>
        /// Grab writes Group into ActionGroupKey and Bits into ActionGroupMask. The second test
        /// shows that a command with mask 0x2 reaches these cameras (0x2 &amp; 0x3 = 0x2) and one
        /// with mask 0x4 does not (0x4 &amp; 0x3 = 0).
        /// </summary>
        const uint Group = 0x10, Bits = 0x3;
        const int Ok = (int)EPylonGigEActionCommandStatus.PylonGigEActionCommandStatus_Ok;
        const int Late = (int)EPylonGigEActionCommandStatus.PylonGigEActionCommandStatus_ActionLate;
        /// <summary>
        /// Keeps a reference to every buffer registered by Grab for the rest of the test.
        /// </summary>
        readonly List<PylonBuffer<byte>> buffers = new List<PylonBuffer<byte>>();

        static string Info(PYLON_DEVICE_INFO_HANDLE hDi, string key)
        {
            return Pylon.DeviceInfoGetPropertyValueByName(hDi, key);
        }

        [Fact]
        public void IpConfigurationMovesRestartsAndAnnouncesCameras()
        {
            Assert.Equal(3u, Pylon.GigEEnumerateAllDevices());
            var hDev = Pylon.CreateDeviceByIndex(2);
            Pylon.DeviceOpen(hDev, Pylon.cPylonAccessModeControl);
            var hDi = Pylon.DeviceGetDeviceInfoHandle(hDev);
            Assert.Equal(2u, Pylon.EnumerateDevices());

            Pylon.GigEForceIp(Mac, "127.0.0.12", Mask, "127.0.0.1");
            Assert.Equal(3u, Pylon.EnumerateDevices());
            Assert.Equal("127.0.0.12", Info(Pylon.GetDeviceInfoHandle(2), Pylon.cPylonDeviceInfoIpAddressKey));
            // hDi was taken from the opened device, so it reflects each change without a new
            // enumeration.
            Assert.Equal("0", Info(hDi, Pylon.cPylonDeviceInfoIpConfigCurrentKey));
            Pylon.GigERestartIpConfiguration(Mac);
            Assert.Equal("127.0.1.12", Info(hDi, Pylon.cPylonDeviceInfoIpAddressKey));
            Assert.Equal("4", Info(hDi, Pylon.cPylonDeviceInfoIpConfigCurrentKey));
            Assert.Equal(2u, Pylon.EnumerateDevices());

            Pylon.GigEChangeIpConfiguration(hDev, true, false);
            Assert.Equal("5", Info(hDi, Pylon.cPylonDeviceInfoIpConfigOptionsKey));
            Pylon.GigESetPersistentIpAddress(hDev, "127.0.0.20", Mask, "127.0.0.1");
            Pylon.GigEGetPersistentIpAddress(hDev, out string ip, out string mask, out string gw);
            Assert.Equal(new[] { "127.0.0.20", Mask, "127.0.0.1" }, new[] { ip, mask, gw });
            Assert.Equal("127.0.1.12", Info(hDi, Pylon.cPylonDeviceInfoIpAddressKey));
            Pylon.GigERestartIpConfiguration(Mac);
            Assert.Equal("127.0.0.20", Info(hDi, Pylon.cPylonDeviceInfoIpAddressKey));
            Assert.Equal("1", Info(hDi, Pylon.cPylonDeviceInfoIpConfigCurrentKey));
            // With the first flag cleared, the restart at 51 no longer uses the persistent address
            // and the camera falls back to 127.0.1.12.
            Pylon.GigEChangeIpConfiguration(hDev, false, true);
            Assert.Equal("6", Info(hDi, Pylon.cPylonDeviceInfoIpConfigOptionsKey));
            Pylon.GigERestartIpConfiguration(Mac);
            Assert.Equal("127.0.1.12", Info(hDi, Pylon.cPylonDeviceInfoIpAddressKey));

            // A broadcast finds the camera by MAC and sets its address, user-defined name and
            // options in one call, reporting known = true. An unknown MAC at 59 gives known =
            // false rather than an error.
            Pylon.GigEBroadcastIpConfiguration(Mac, true, false, "127.0.0.30", Mask, "0.0.0.0", "Left", out bool known);
            Assert.True(known);
            Assert.Equal("127.0.0.30", Info(hDi, Pylon.cPylonDeviceInfoIpAddressKey));
            Assert.Equal("Left", Info(hDi, Pylon.cPylonDeviceInfoUserDefinedNameKey));
            Assert.Equal("5", Info(hDi, Pylon.cPylonDeviceInfoIpConfigOptionsKey));
            Pylon.GigEBroadcastIpConfiguration("02:00:00:00:00:09", true, false, "127.0.0.31", Mask, "0.0.0.0", "Right", out known);
            Assert.False(known);

            Pylon.GigEForceIp(Mac, "127.0.1.12", Mask, "0.0.0.0");
            Pylon.GigEAnnounceRemoteDevice("127.0.1.12");
            Assert.Equal(3u, Pylon.EnumerateDevices());
            Assert.True(Pylon.GigERenounceRemoteDevice("127.0.1.12"));
            Assert.Equal(2u, Pylon.EnumerateDevices());
            Assert.False(Pylon.GigERenounceRemoteDevice("127.0.1.12"));

            // An octet of 256, a three-part address and an unknown MAC each fail, and the error
            // message names the offending value.
            CameraTests.HResult(() => Pylon.GigEForceIp(Mac, "127.0.0.256", Mask, "0.0.0.0"));
            Assert.Contains("127.0.0.256", GenApi.GetLastErrorMessage());
            CameraTests.HResult(() => Pylon.GigEAnnounceRemoteDevice("127.0.1"));
            Assert.Contains("127.0.1", GenApi.GetLastErrorMessage());
            CameraTests.HResult(() => Pylon.GigERestartIpConfiguration("02:00:00:00:00:09"));
            Assert.Contains("02:00:00:00:00:09", GenApi.GetLastErrorMessage());
        }

        /// <summary>Opens the camera at index, sets its action keys and starts grabbing on Action1.</summary>
        PYLON_STREAMGRABBER_HANDLE Grab(uint index, uint deviceKey)
        {
            var hDev = CameraTests.Open(index, Pylon.cPylonAccessModeControl | Pylon.cPylonAccessModeStream);
            Pylon.DeviceSetIntegerFeature(hDev, "ActionDeviceKey", deviceKey);
            Pylon.DeviceSetIntegerFeature(hDev, "ActionGroupKey", Group);
            Pylon.DeviceSetIntegerFeature(hDev, "ActionGroupMask", Bits);
            Pylon.DeviceFeatureFromString(hDev, "TriggerSelector", "FrameStart");
            Pylon.DeviceFeatureFromString(hDev, "TriggerMode", "On");
            Pylon.DeviceFeatureFromString(hDev, "TriggerSource", "Action1");
            var hStg = Pylon.DeviceGetStreamGrabber(hDev, 0);
            Pylon.StreamGrabberOpen(hStg);
            Pylon.StreamGrabberPrepareGrab(hStg);
            // Queues two buffers with contexts 0 and 1. AssertFrames later requeues each used
            // buffer with context 0, so the grabber is back to two queued buffers after each
            // check.
            for (int i = 0; i < 2; i++)
            {
                PylonBuffer<byte> buffer = null;
                // Passing a null buffer lets the call allocate it; the allocated buffer comes back
                // through ref and is kept in the buffers field.
                Pylon.StreamGrabberQueueBuffer(hStg, Pylon.StreamGrabberRegisterBuffer(hStg, ref buffer), i);
                buffers.Add(buffer);
            }
            Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStart");
            return hStg;
        }

        /// <summary>Asserts that frames (0 or 1) results wait, then none, and queues the buffer again.</summary>
        static void AssertFrames(PYLON_STREAMGRABBER_HANDLE hStg, int frames)
        {
            PylonGrabResult_t result;
            // Only 0 or 1 is meaningful for frames. For 1, the result must be a good grab, and its
            // buffer is requeued before the final check.
            if (frames == 1)
            {
                Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
                Assert.Equal(EPylonGrabStatus.Grabbed, result.Status);
                Pylon.StreamGrabberQueueBuffer(hStg, result.hBuffer, 0);
            }
            // A second result here would mean a single command triggered the camera twice.
            Assert.False(Pylon.StreamGrabberRetrieveResult(hStg, out result));
        }

        static void AssertAnswers(PylonGigEActionCommandResult_t[] results, int status, params string[] addresses)
        {
            // Addresses are compared in order, so answers must come back in exactly the listed
            // order, and every answer must carry the same status.
            Assert.Equal(addresses, results.Select(r => r.DeviceAddress));
            Assert.All(results, r => Assert.Equal(status, r.Status));
        }

        [Fact]
        public void ActionCommandsTriggerAndAnswerTheCamerasTheyReach()
        {
            // Both cameras get device key 1, so any command with key 1, Group and a mask sharing a
            // bit with Bits triggers both.
            var mono = Grab(0, 1);
            var color = Grab(1, 1);
            var results = new PylonGigEActionCommandResult_t[0];

            // The overload without a result count returns nothing, so only the frames show that
            // the command arrived.
            Pylon.GigEIssueActionCommand(1, Group, Bits, "255.255.255.255");
            AssertFrames(mono, 1);
            AssertFrames(color, 1);
            // Asking for 2 answers within 100 ms returns true once both arrive. At 133, asking for
            // 3 returns false after the timeout, yet the results still hold the two answers
            // received.
            Assert.True(Pylon.GigEIssueActionCommand(1, Group, 0x2, "127.0.0.255", 100, 2, ref results));
            AssertAnswers(results, Ok, "127.0.0.10", "127.0.0.11");
            AssertFrames(mono, 1);
            AssertFrames(color, 1);
            Assert.False(Pylon.GigEIssueActionCommand(1, Group, Bits, "255.255.255.255", 100, 3, ref results));
            AssertAnswers(results, Ok, "127.0.0.10", "127.0.0.11");
            AssertFrames(mono, 1);
            AssertFrames(color, 1);

            Assert.False(Pylon.GigEIssueActionCommand(1, Group, 0x4, "255.255.255.255", 100, 2, ref results));
            Assert.Empty(results);
            Assert.False(Pylon.GigEIssueActionCommand(1, Group, Bits, "127.0.0.10", 100, 2, ref results));
            Assert.Empty(results);
            Pylon.GigEForceIp(Mac, "127.0.0.12", Mask, "0.0.0.0");
            // The third camera is moved into 127.0.0.x and armed with device key 7. A key-7
            // command then triggers only that camera and draws only its answer.
            var other = Grab(2, 7);
            Assert.False(Pylon.GigEIssueActionCommand(7, Group, Bits, "255.255.255.255", 100, 2, ref results));
            AssertAnswers(results, Ok, "127.0.0.12");
            AssertFrames(mono, 0);
            AssertFrames(color, 0);
            AssertFrames(other, 1);

            // A scheduled command whose time is 1 still triggers both key-1 cameras. At 154 their
            // answers carry the Late status instead of Ok.
            Pylon.GigEIssueScheduledActionCommand(1, Group, Bits, 1, "127.0.0.255");
            AssertFrames(mono, 1);
            AssertFrames(color, 1);
            AssertFrames(other, 0);
            Assert.True(Pylon.GigEIssueScheduledActionCommand(1, Group, Bits, 1, "255.255.255.255", 100, 2, ref results));
            AssertAnswers(results, Late, "127.0.0.10", "127.0.0.11");
            AssertFrames(mono, 1);
            AssertFrames(color, 1);
            // With the largest possible time, the answers are Ok and AssertFrames still finds one
            // frame per camera right after the call.
            Assert.True(Pylon.GigEIssueScheduledActionCommand(1, Group, Bits, ulong.MaxValue, "255.255.255.255", 100, 2, ref results));
            AssertAnswers(results, Ok, "127.0.0.10", "127.0.0.11");
            AssertFrames(mono, 1);
            AssertFrames(color, 1);

            // A three-part broadcast address fails, and the error message names it.
            CameraTests.HResult(() => Pylon.GigEIssueActionCommand(1, Group, Bits, "255.255.255"));
            Assert.Contains("255.255.255", GenApi.GetLastErrorMessage());
        }
    }
}
