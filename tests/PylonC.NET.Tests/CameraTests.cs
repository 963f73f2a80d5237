/*
 * Checks device enumeration, access modes, named features, node-map browsing, typed node values
 * and node callbacks against two expected cameras: index 0 is a mono camera and index 1 is "SimCam
 * Color". Open and HResult are shared helpers that FilesTests also imports statically. None of
 * these tests calls Pylon.Initialize itself. Many failure cases also read
 * GenApi.GetLastErrorMessage right after the throwing call, because that message describes the
 * most recent failure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace PylonC.NET.Tests
{
    public class CameraTests : Runtime
    {
        /// <summary>
        /// Enumerates before creating, because the index refers to the list that enumeration
        /// produces; the returned handle is open and belongs to the caller.
        /// </summary>
        internal static PYLON_DEVICE_HANDLE Open(uint index, int mode)
        {
            Pylon.EnumerateDevices();
            var hDev = Pylon.CreateDeviceByIndex(index);
            Pylon.DeviceOpen(hDev, mode);
            return hDev;
        }

        /// <summary>
        /// Fails the test unless the call throws exactly a COMException (Assert.Throws does not
        /// accept subclasses), and returns its HResult so callers can compare error codes.
        /// </summary>
        internal static int HResult(Action call)
        {
            return Assert.Throws<COMException>(call).HResult;
        }

        /// <summary>
        /// Control, stream and event access together; tests that open with this value block a
        /// second control opener of the same camera.
        /// </summary>
        const int Control = Pylon.cPylonAccessModeControl | Pylon.cPylonAccessModeStream | Pylon.cPylonAccessModeEvent;

        [Fact]
        public void EnumerationListsTheReachableCamerasWithTheirInfo()
        {
            // Expects exactly two cameras, so index 1 is the last valid index and index 2 must
            // fail further down.
            Assert.Equal(2u, Pylon.EnumerateDevices());
            var hDi = Pylon.GetDeviceInfoHandle(1);
            Assert.Equal("SimCam Color", Pylon.DeviceInfoGetPropertyValueByName(hDi, Pylon.cPylonDeviceInfoModelNameKey));
            Assert.Equal("SimCam Color (10000002)", Pylon.DeviceInfoGetPropertyValueByName(hDi, Pylon.cPylonDeviceInfoFriendlyNameKey));
            Assert.Equal("127.0.0.11", Pylon.DeviceInfoGetPropertyValueByName(hDi, Pylon.cPylonDeviceInfoIpAddressKey));
            Assert.Equal("127.0.0.11:3956", Pylon.DeviceInfoGetPropertyValueByName(hDi, Pylon.cPylonDeviceInfoAddressKey));
            uint n = Pylon.DeviceInfoGetNumProperties(hDi);
            var names = new List<string>();
            // For each property index, the value by index must equal the value by the name
            // reported at that index.
            for (uint i = 0; i < n; i++)
            {
                names.Add(Pylon.DeviceInfoGetPropertyName(hDi, i));
                Assert.Equal(Pylon.DeviceInfoGetPropertyValueByName(hDi, names[(int)i]), Pylon.DeviceInfoGetPropertyValueByIndex(hDi, i));
            }
            Assert.Contains(Pylon.cPylonDeviceInfoMacAddressKey, names);
            Assert.Contains(Pylon.cPylonDeviceInfoSerialNumberKey, names);
            // The full name must differ between the two cameras, so it can tell them apart.
            Assert.NotEqual(Pylon.DeviceInfoGetPropertyValueByName(hDi, Pylon.cPylonDeviceInfoFullNameKey),
                            Pylon.DeviceInfoGetPropertyValueByName(Pylon.GetDeviceInfoHandle(0), Pylon.cPylonDeviceInfoFullNameKey));
            // Checked before either camera is opened in this test.
            Assert.True(Pylon.IsDeviceAccessible(0, Control));

            // Index 2 is one past the last camera, and the error message names the bad index.
            HResult(() => Pylon.GetDeviceInfoHandle(2));
            Assert.Contains("index 2", GenApi.GetLastErrorMessage());
            HResult(() => Pylon.DeviceInfoGetPropertyValueByName(hDi, Pylon.cPylonDeviceInfoPortIDKey));
            Assert.Contains("PortID", GenApi.GetLastErrorMessage());
            // n is one past the last property index.
            HResult(() => Pylon.DeviceInfoGetPropertyName(hDi, n));
        }

        [Fact]
        public void OpenAccessRightsConflictAsTheModesSay()
        {
            var first = Open(0, Control);
            Assert.True(Pylon.DeviceIsOpen(first));
            Assert.Equal(Control, Pylon.DeviceAccessMode(first));
            Assert.Equal("10000001", Pylon.DeviceInfoGetPropertyValueByName(Pylon.DeviceGetDeviceInfoHandle(first), Pylon.cPylonDeviceInfoSerialNumberKey));
            // While first holds control access, another control opener is refused but a monitor
            // opener is still allowed.
            Assert.False(Pylon.IsDeviceAccessible(0, Pylon.cPylonAccessModeControl));
            Assert.True(Pylon.IsDeviceAccessible(0, Pylon.cPylonAccessModeMonitor));
            var second = Pylon.CreateDeviceByIndex(0);
            HResult(() => Pylon.DeviceOpen(second, Pylon.cPylonAccessModeControl));
            Assert.Contains("in use", GenApi.GetLastErrorMessage());
            Pylon.DeviceOpen(second, Pylon.cPylonAccessModeMonitor);
            Pylon.DeviceClose(second);
            Pylon.DeviceClose(first);
            Assert.False(Pylon.DeviceIsOpen(first));

            // Adding exclusive access also blocks stream access, which reopens once first is
            // closed.
            Pylon.DeviceOpen(first, Pylon.cPylonAccessModeControl | Pylon.cPylonAccessModeExclusive);
            Assert.False(Pylon.IsDeviceAccessible(0, Pylon.cPylonAccessModeStream));
            HResult(() => Pylon.DeviceOpen(second, Pylon.cPylonAccessModeStream));
            Pylon.DeviceClose(first);
            Pylon.DeviceOpen(second, Pylon.cPylonAccessModeStream);
            Pylon.DestroyDevice(second);
            Pylon.DestroyDevice(first);
            // Once destroyed, the handle is rejected even for a status query.
            HResult(() => Pylon.DeviceIsOpen(first));

            // A handle made from this ID reaches camera 1 and its device info can be read
            // unopened, but the node map needs an open device.
            var fromId = Pylon.CreateDeviceFromDirectShowID(1);
            Assert.Equal("SimCam Color", Pylon.DeviceInfoGetPropertyValueByName(Pylon.DeviceGetDeviceInfoHandle(fromId), Pylon.cPylonDeviceInfoModelNameKey));
            HResult(() => Pylon.DeviceGetNodeMap(fromId));
            Assert.Contains("not open", GenApi.GetLastErrorMessage());
        }

        [Fact]
        public void FeaturesByNameFollowTheirRules()
        {
            var hDev = Open(0, Control);
            Assert.Equal(640, Pylon.DeviceGetIntegerFeatureMax(hDev, "Width"));
            Assert.Equal(16, Pylon.DeviceGetIntegerFeatureMin(hDev, "Width"));
            // Width runs from 16 to 640 in steps of 4.
            Assert.Equal(4, Pylon.DeviceGetIntegerFeatureInc(hDev, "Width"));
            Pylon.DeviceSetIntegerFeature(hDev, "Width", 320);
            Pylon.DeviceSetIntegerFeature(hDev, "OffsetX", 100);
            Assert.Equal(320, Pylon.DeviceGetIntegerFeature(hDev, "Width"));
            // Setting OffsetX to 100 lowers Width's maximum to 640 − 100 = 540.
            Assert.Equal(540, Pylon.DeviceGetIntegerFeatureMax(hDev, "Width"));
            // PayloadSize follows Width: 320 × 480 = 153600.
            Assert.Equal(320 * 480, Pylon.DeviceGetIntegerFeature(hDev, "PayloadSize"));
            Pylon.DeviceSetFloatFeature(hDev, "ExposureTime", 1234.5);
            Assert.Equal(1234.5, Pylon.DeviceGetFloatFeature(hDev, "ExposureTime"));
            Assert.Equal(24.0, Pylon.DeviceGetFloatFeatureMax(hDev, "Gain"));
            Assert.Equal(10.0, Pylon.DeviceGetFloatFeatureMin(hDev, "ExposureTime"));
            Pylon.DeviceSetBooleanFeature(hDev, "ChunkModeActive", true);
            Assert.True(Pylon.DeviceGetBooleanFeature(hDev, "ChunkModeActive"));
            Pylon.DeviceFeatureFromString(hDev, "PixelFormat", "Mono12");
            Assert.Equal("Mono12", Pylon.DeviceFeatureToString(hDev, "PixelFormat"));
            Pylon.DeviceFeatureFromString(hDev, "ActionGroupMask", "0x1F");
            // An integer written as hex text reads back in the same hex form.
            Assert.Equal("0x1F", Pylon.DeviceFeatureToString(hDev, "ActionGroupMask"));
            Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStop");
            Assert.True(Pylon.DeviceIsCommandDone(hDev, "AcquisitionStop"));
            Assert.True(Pylon.DeviceFeatureIsImplemented(hDev, "Gain"));
            Assert.False(Pylon.DeviceFeatureIsImplemented(hDev, "NoSuchFeature"));
            Assert.False(Pylon.DeviceFeatureIsAvailable(hDev, "ExposureEndEventFrameID"));
            Assert.True(Pylon.DeviceFeatureIsReadable(hDev, "PayloadSize"));
            Assert.False(Pylon.DeviceFeatureIsWritable(hDev, "PayloadSize"));
            // A missing feature yields NI from this query instead of an exception.
            Assert.Equal(EGenApiAccessMode.RO, Pylon.DeviceFeatureGetAccessMode(hDev, "DeviceModelName"));
            Assert.Equal(EGenApiAccessMode.NI, Pylon.DeviceFeatureGetAccessMode(hDev, "NoSuchFeature"));

            // 1000 is above the current maximum of 540.
            HResult(() => Pylon.DeviceSetIntegerFeature(hDev, "Width", 1000));
            Assert.Contains("'Width' is out of range", GenApi.GetLastErrorMessage());
            // 322 lies in range but not on the grid 16 + 4k, since (322 − 16) / 4 = 76.5.
            HResult(() => Pylon.DeviceSetIntegerFeature(hDev, "Width", 322));
            Assert.Contains("increment", GenApi.GetLastErrorMessage());
            // 30 is above Gain's maximum of 24.0.
            HResult(() => Pylon.DeviceSetFloatFeature(hDev, "Gain", 30));
            HResult(() => Pylon.DeviceFeatureFromString(hDev, "PixelFormat", "RGB8packed"));
            Assert.Contains("RGB8packed", GenApi.GetLastErrorMessage());
            HResult(() => Pylon.DeviceGetFloatFeature(hDev, "Width"));
            Assert.Contains("not a Float", GenApi.GetLastErrorMessage());

            var monitor = Pylon.CreateDeviceByIndex(0);
            Pylon.DeviceOpen(monitor, Pylon.cPylonAccessModeMonitor);
            // The monitor handle sees the 320 written through the control handle, because both
            // reach the same camera.
            Assert.Equal(320, Pylon.DeviceGetIntegerFeature(monitor, "Width"));
            Assert.False(Pylon.DeviceFeatureIsWritable(monitor, "Width"));
            HResult(() => Pylon.DeviceSetIntegerFeature(monitor, "Width", 64));
            Assert.Contains("'Width' is not writable", GenApi.GetLastErrorMessage());
        }

        [Fact]
        public void NodeMapsCanBeBrowsed()
        {
            var hDev = Open(0, Control);
            var hMap = Pylon.DeviceGetNodeMap(hDev);
            // Looking up an unknown name gives an invalid handle, while an index past the end
            // throws.
            Assert.False(GenApi.NodeMapGetNode(hMap, "NoSuchNode").IsValid);
            uint count = GenApi.NodeMapGetNumNodes(hMap);
            var names = new HashSet<string>();
            for (uint i = 0; i < count; i++)
                names.Add(GenApi.NodeGetName(GenApi.NodeMapGetNodeByIndex(hMap, i)));
            Assert.Contains("EnumEntry_PixelFormat_Mono12p", names);
            Assert.Throws<COMException>(() => GenApi.NodeMapGetNodeByIndex(hMap, count));

            var root = GenApi.NodeMapGetNode(hMap, "Root");
            Assert.Equal(EGenApiNodeType.Category, GenApi.NodeGetType(root));
            var categories = new List<string>();
            for (uint i = 0; i < GenApi.CategoryGetNumFeatures(root); i++)
                categories.Add(GenApi.NodeGetName(GenApi.CategoryGetFeatureByIndex(root, i)));
            // The root category lists its subcategories in this fixed order.
            Assert.Equal(new[] { "DeviceControl", "ImageFormatControl", "AcquisitionControl", "AnalogControl", "EventControl", "ChunkDataControl", "ActionControl" }, categories);

            var exposure = GenApi.NodeMapGetNode(hMap, "ExposureTime");
            Assert.Equal("Exposure Time", GenApi.NodeGetDisplayName(exposure));
            Assert.NotEmpty(GenApi.NodeGetToolTip(exposure));
            Assert.Contains(GenApi.NodeGetToolTip(exposure), GenApi.NodeGetDescription(exposure));
            Assert.Equal(EGenApiNameSpace.Standard, GenApi.NodeGetNameSpace(exposure));
            Assert.Equal(EGenApiVisibility.Beginner, GenApi.NodeGetVisibility(exposure));
            Assert.Equal(EGenApiCachingMode.WriteThrough, GenApi.NodeGetCachingMode(exposure));
            // ExposureTime is not polled (−1), while DeviceTemperature below is uncached and
            // polled every 1000 ms.
            Assert.Equal(-1, GenApi.NodeGetPollingTime(exposure));
            var raw = GenApi.NodeMapGetNode(hMap, "ExposureTimeRaw");
            Assert.Equal(EGenApiNameSpace.Custom, GenApi.NodeGetNameSpace(raw));
            Assert.Equal(EGenApiVisibility.Invisible, GenApi.NodeGetVisibility(raw));
            // The raw node's alias is the ExposureTime node; handles compare by class and value.
            Assert.True(GenApi.NodeGetAlias(raw) == exposure);
            Assert.False(GenApi.NodeGetAlias(exposure).IsValid);
            var temperature = GenApi.NodeMapGetNode(hMap, "DeviceTemperature");
            Assert.Equal(EGenApiCachingMode.NoCache, GenApi.NodeGetCachingMode(temperature));
            Assert.Equal(1000, GenApi.NodeGetPollingTime(temperature));

            var selector = GenApi.NodeMapGetNode(hMap, "TriggerSelector");
            var mode = GenApi.NodeMapGetNode(hMap, "TriggerMode");
            // TriggerSelector selects TriggerMode and TriggerSource in that order and is itself
            // selected by nothing.
            Assert.Equal(2u, GenApi.SelectorGetNumSelectedFeatures(selector));
            Assert.Equal("TriggerMode", GenApi.NodeGetName(GenApi.SelectorGetSelectedFeatureByIndex(selector, 0)));
            Assert.Equal("TriggerSource", GenApi.NodeGetName(GenApi.SelectorGetSelectedFeatureByIndex(selector, 1)));
            Assert.Equal(1u, GenApi.SelectorGetNumSelectingFeatures(mode));
            Assert.True(GenApi.SelectorGetSelectingFeatureByIndex(mode, 0) == selector);
            Assert.Equal(0u, GenApi.SelectorGetNumSelectingFeatures(selector));

            var width = GenApi.NodeMapGetNode(hMap, "Width");
            Assert.True(GenApi.NodeIsImplemented(width) && GenApi.NodeIsAvailable(width) && GenApi.NodeIsWritable(width));
            // Imposing RO narrows a writable node, so it stays readable but no longer writable.
            GenApi.NodeImposeAccessMode(width, EGenApiAccessMode.RO);
            Assert.Equal(EGenApiAccessMode.RO, GenApi.NodeGetAccessMode(width));
            Assert.True(GenApi.NodeIsReadable(width));
            Assert.False(GenApi.NodeIsWritable(width));
            GenApi.NodeImposeVisibility(width, EGenApiVisibility.Guru);
            Assert.Equal(EGenApiVisibility.Guru, GenApi.NodeGetVisibility(width));

            // HeartbeatTimeout lives in the transport-layer node map, not in the camera node map.
            var heartbeat = GenApi.NodeMapGetNode(Pylon.DeviceGetTLNodeMap(hDev), "HeartbeatTimeout");
            Assert.Equal(3000, GenApi.IntegerGetValue(heartbeat));
        }

        [Fact]
        public void PollingRefreshesTheTemperatureAfterItsPollingTime()
        {
            var hDev = Open(0, Control);
            var hMap = Pylon.DeviceGetNodeMap(hDev);
            var temperature = GenApi.NodeMapGetNode(hMap, "DeviceTemperature");
            int calls = 0;
            var handler = new NodeCallbackHandler();
            // Counts how often the temperature node's callback fires.
            handler.CallbackEvent += h => calls++;
            GenApi.NodeRegisterCallback(temperature, handler);
            GenApi.NodeMapPoll(hMap, 1000);
            double before = GenApi.FloatGetValue(temperature);
            Assert.Equal("C", GenApi.FloatGetUnit(temperature));
            // The counter is reset so that only polls after the grabs count.
            calls = 0;
            // Starts null and is passed by ref to each DeviceGrabSingleFrame call.
            PylonBuffer<byte> buffer = null;
            PylonGrabResult_t result;
            for (int i = 0; i < 10; i++)
                Pylon.DeviceGrabSingleFrame(hDev, 0, ref buffer, out result, 1000);
            // 600 ms is less than the 1000 ms polling time, so neither the value nor the counter
            // may change yet.
            GenApi.NodeMapPoll(hMap, 600);
            Assert.Equal(0, calls);
            Assert.Equal(before, GenApi.FloatGetValue(temperature));
            // Another 400 ms brings the total to 1000 ms, so exactly one refresh fires, and the
            // grabs above leave a higher reading.
            GenApi.NodeMapPoll(hMap, 400);
            Assert.Equal(1, calls);
            Assert.True(GenApi.FloatGetValue(temperature) > before);
        }

        [Fact]
        public void TypedNodeValuesKeepTheirRules()
        {
            // Camera 1 is used, whose pixel formats differ from camera 0's.
            var hDev = Open(1, Control);
            var hMap = Pylon.DeviceGetNodeMap(hDev);
            NODE_HANDLE Node(string name) => GenApi.NodeMapGetNode(hMap, name);

            var height = Node("Height");
            GenApi.IntegerSetValue(height, 101);
            // Height steps by 2, so 101 is stored as 100 here, whereas IntegerSetValueEx with true
            // throws for 121 further down.
            Assert.Equal(100, GenApi.IntegerGetValue(height));
            GenApi.IntegerSetValueEx(height, true, 120);
            Assert.Equal(120, GenApi.IntegerGetValueEx(height, false));
            Assert.Equal(240, GenApi.IntegerGetMax(height));
            Assert.Equal(2, GenApi.IntegerGetInc(height));
            Assert.Equal(EGenApiRepresentation.HexNumber, GenApi.IntegerGetRepresentation(Node("ActionDeviceKey")));

            var exposure = Node("ExposureTime");
            GenApi.FloatSetValue(exposure, 250.0);
            GenApi.FloatSetValueEx(exposure, true, 300.0);
            Assert.Equal(300.0, GenApi.FloatGetValueEx(exposure, false));
            // ExposureTimeRaw mirrors ExposureTime in both directions: 300.0 reads as 300, and
            // writing 700 reads back as 700.0.
            Assert.Equal(300, GenApi.IntegerGetValue(Node("ExposureTimeRaw")));
            GenApi.IntegerSetValue(Node("ExposureTimeRaw"), 700);
            Assert.Equal(700.0, GenApi.FloatGetValue(exposure));
            Assert.Equal(1000000.0, GenApi.FloatGetMax(exposure));
            Assert.Equal(10.0, GenApi.FloatGetMin(exposure));
            Assert.Equal(EGenApiRepresentation.Logarithmic, GenApi.FloatGetRepresentation(exposure));
            Assert.Equal("us", GenApi.FloatGetUnit(exposure));

            GenApi.BooleanSetValue(Node("ChunkModeActive"), true);
            Assert.True(GenApi.BooleanGetValue(Node("ChunkModeActive")));
            GenApi.CommandExecute(Node("AcquisitionStop"));
            Assert.True(GenApi.CommandIsDone(Node("AcquisitionStop")));

            var format = Node("PixelFormat");
            // This camera lists five pixel formats; Mono12 is not among them, so looking it up by
            // name gives an invalid entry.
            Assert.Equal(5u, GenApi.EnumerationGetNumEntries(format));
            var bayer = GenApi.EnumerationGetEntryByName(format, "BayerRG8");
            // Each entry's value equals the matching EPylonPixelType number.
            Assert.Equal((int)EPylonPixelType.PixelType_BayerRG8, GenApi.EnumerationEntryGetValue(bayer));
            Assert.Equal("RGB8packed", GenApi.EnumerationEntryGetSymbolic(GenApi.EnumerationGetEntryByIndex(format, 2)));
            Assert.False(GenApi.EnumerationGetEntryByName(format, "Mono12").IsValid);
            GenApi.NodeFromString(format, "BayerRG8");
            Assert.Equal("BayerRG8", GenApi.NodeToString(format));
            GenApi.NodeFromStringEx(Node("Width"), true, "0x40");
            // Text "0x40" is parsed as hex and read back in decimal as "64".
            Assert.Equal("64", GenApi.NodeToStringEx(Node("Width"), true));
            GenApi.NodeFromString(Node("DeviceUserID"), "left camera Süd");
            Assert.Equal("left camera Süd", GenApi.NodeToString(Node("DeviceUserID")));
            // The non-ASCII user ID survives the round trip and also appears as the device info's
            // user-defined name.
            Assert.Equal("left camera Süd", Pylon.DeviceInfoGetPropertyValueByName(Pylon.DeviceGetDeviceInfoHandle(hDev), Pylon.cPylonDeviceInfoUserDefinedNameKey));

            // TriggerMode and TriggerSource keep one value per TriggerSelector entry.
            GenApi.NodeFromString(Node("TriggerSelector"), "AcquisitionStart");
            GenApi.NodeFromString(Node("TriggerMode"), "On");
            GenApi.NodeFromString(Node("TriggerSelector"), "FrameStart");
            // FrameStart keeps its own TriggerMode, which is still Off.
            Assert.Equal("Off", GenApi.NodeToString(Node("TriggerMode")));
            GenApi.NodeFromString(Node("TriggerSelector"), "AcquisitionStart");
            Assert.Equal("On", GenApi.NodeToString(Node("TriggerMode")));

            Assert.Throws<COMException>(() => GenApi.FloatGetValue(height));
            // The detail names the failing function, and the message names the node and both
            // types.
            Assert.Equal("GenApiFloatGetValue failed", GenApi.GetLastErrorDetail());
            Assert.Contains("'Height' is a Integer node, not a Float node", GenApi.GetLastErrorMessage());
            Assert.Throws<COMException>(() => GenApi.IntegerSetValueEx(height, true, 121));
            Assert.Throws<COMException>(() => GenApi.NodeFromString(Node("Gain"), "loud"));
            Assert.Contains("'loud'", GenApi.GetLastErrorMessage());
            Assert.Throws<COMException>(() => GenApi.IntegerSetValue(Node("PayloadSize"), 5));
            // Index 5 equals the entry count, one past the last.
            Assert.Throws<COMException>(() => GenApi.EnumerationGetEntryByIndex(format, 5));
        }

        [Fact]
        public void ACallbackWaitsWithoutHoldingTheRuntime()
        {
            var width = GenApi.NodeMapGetNode(Pylon.DeviceGetNodeMap(Open(0, Control)), "Width");
            var w = Pylon.WaitObjectCreate();
            bool signaled = false;
            var handler = new NodeCallbackHandler();
            handler.CallbackEvent += h =>
            {
                // WaitObjectSignal runs on another thread while this callback is still inside
                // IntegerSetValue; signaled becomes true only if that call gets through during the
                // callback.
                var other = System.Threading.Tasks.Task.Run(() => Pylon.WaitObjectSignal(w));
                signaled = Pylon.WaitObjectWait(w, 2000);
                // The task is awaited for at most 100 ms, so a stuck signal cannot hang the test.
                other.Wait(100);
            };
            GenApi.NodeRegisterCallback(width, handler);
            GenApi.IntegerSetValue(width, 320);
            // The callback has already run when IntegerSetValue returns, so the flag can be
            // checked at once.
            Assert.True(signaled);
            Pylon.WaitObjectDestroy(w);
        }

        [Fact]
        public void NodeCallbacksFireOnChangesUntilDeregistered()
        {
            var hDev = Open(0, Control);
            var hMap = Pylon.DeviceGetNodeMap(hDev);
            var width = GenApi.NodeMapGetNode(hMap, "Width");
            var payload = GenApi.NodeMapGetNode(hMap, "PayloadSize");
            var seen = new List<string>();
            var handler = new NodeCallbackHandler();
            handler.CallbackEvent += h => seen.Add(GenApi.NodeGetName(h));
            var cbWidth = GenApi.NodeRegisterCallback(width, handler);
            var cbPayload = GenApi.NodeRegisterCallback(payload, handler);

            GenApi.IntegerSetValue(width, 320);
            // One write of Width notifies the dependent PayloadSize before Width itself.
            Assert.Equal(new[] { "PayloadSize", "Width" }, seen);
            seen.Clear();
            // Invalidating Width alone fires only its own callback.
            GenApi.NodeInvalidateNode(width);
            Assert.Equal(new[] { "Width" }, seen);
            GenApi.NodeDeregisterCallback(width, cbWidth);
            GenApi.NodeDeregisterCallback(payload, cbPayload);
            seen.Clear();
            GenApi.IntegerSetValue(width, 256);
            Assert.Empty(seen);
            // Deregistering a handle a second time throws.
            Assert.Throws<COMException>(() => GenApi.NodeDeregisterCallback(width, cbWidth));
        }

        [Fact]
        public void ACallbackRegistersAgainAfterTheDeviceDroppedTheOldOne()
        {
            var hDev = Open(0, Control);
            int calls = 0;
            var handler = new NodeCallbackHandler();
            handler.CallbackEvent += h => calls++;
            var handles = new List<NODE_CALLBACK_HANDLE>();
            NODE_HANDLE width;
            NODE_CALLBACK_HANDLE cb;
            // Each close drops the node map with its callbacks; the runtime soon hands a dropped
            // handle value out again.
            for (int cycle = 0; ; cycle++)
            {
                width = GenApi.NodeMapGetNode(Pylon.DeviceGetNodeMap(hDev), "Width");
                cb = GenApi.NodeRegisterCallback(width, handler);
                // Stops once the new map hands back a callback handle value seen in an earlier
                // cycle.
                if (handles.Contains(cb))
                    break;
                // Fails the test if no value repeats within ten open and close cycles.
                Assert.True(cycle < 10, "no callback handle value came again");
                handles.Add(cb);
                Pylon.DeviceClose(hDev);
                Pylon.DeviceOpen(hDev, Control);
            }
            GenApi.IntegerSetValue(width, 320);
            // Exactly one call: only the current registration fires, and registrations from
            // dropped maps do not.
            Assert.Equal(1, calls);
            GenApi.NodeDeregisterCallback(width, cb);
            GenApi.IntegerSetValue(width, 256);
            // After deregistration, a further write leaves the count unchanged.
            Assert.Equal(1, calls);
        }
    }
}
