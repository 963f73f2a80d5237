/*
 * Tests single-frame grabs, the stream grabber's life cycle, triggering and acquisition modes,
 * stream-grabber misuse, camera events delivered through the event grabber and event adapter, and
 * the chunk parser. Prepare produces the open, prepared grabber with queued buffers that several
 * tests start from. Those tests then drive the device with AcquisitionStart, software triggers and
 * feature writes and check what StreamGrabberRetrieveResult returns. Results come back in queue
 * order, each carrying the context given when its buffer was queued. With the test image on, the
 * byte at column x of row y in frame n equals n + x + y: for frame 1, x 10, y 2 that is 13.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace PylonC.NET.Tests
{
    public class GrabTests : Runtime
    {
        /// <summary>
        /// Requests control, stream and event access; the tests that check missing access open with
        /// control only.
        /// </summary>
        const int All = Pylon.cPylonAccessModeControl | Pylon.cPylonAccessModeStream | Pylon.cPylonAccessModeEvent;

        static int HResult(Action call) => CameraTests.HResult(call);

        /// <summary>
        /// An open, prepared stream grabber with count registered and queued buffers of the
        /// payload size; each buffer's context is its index.
        /// </summary>
        static PYLON_STREAMGRABBER_HANDLE Prepare(PYLON_DEVICE_HANDLE hDev, int count, List<PylonBuffer<byte>> buffers, List<PYLON_STREAMBUFFER_HANDLE> handles)
        {
            var hStg = Pylon.DeviceGetStreamGrabber(hDev, 0);
            Pylon.StreamGrabberOpen(hStg);
            // The maximum must be set before PrepareGrab: the misuse test shows that changing it
            // afterwards fails, and that registering more buffers than it allows fails too.
            Pylon.StreamGrabberSetMaxNumBuffer(hStg, (uint)count);
            Pylon.StreamGrabberPrepareGrab(hStg);
            for (int i = 0; i < count; i++)
            {
                PylonBuffer<byte> buffer = null;
                handles.Add(Pylon.StreamGrabberRegisterBuffer(hStg, ref buffer));
                buffers.Add(buffer);
                Pylon.StreamGrabberQueueBuffer(hStg, handles[i], i);
            }
            return hStg;
        }

        [Fact]
        public void GrabSingleFrameDeliversTheTestImage()
        {
            var hDev = CameraTests.Open(0, All);
            PylonBuffer<byte> buffer = null;
            PylonGrabResult_t result;
            // A null buffer is allocated at the payload size, 640 × 480 bytes for this Mono8
            // image.
            Assert.True(Pylon.DeviceGrabSingleFrame(hDev, 0, ref buffer, out result, 1000));
            Assert.Equal(640 * 480, buffer.Array.Length);
            Assert.Equal(EPylonGrabStatus.Grabbed, result.Status);
            Assert.Equal(1u, result.FrameNr);
            Assert.Equal(EPylonPixelType.PixelType_Mono8, result.PixelType);
            // Pixel at row 2, column 10 of frame 1: 1 + 10 + 2 = 13. The second grab is frame 2,
            // so the same pixel becomes 14.
            Assert.Equal(1 + 10 + 2, buffer.Array[2 * 640 + 10]);
            Assert.True(Pylon.DeviceGrabSingleFrame(hDev, 0, ref buffer, out result, 1000));
            Assert.Equal(2 + 10 + 2, buffer.Array[2 * 640 + 10]);

            // With the test image off, the frame is uniform, so bytes 5 and 1000 match. Raising
            // ExposureTime to 10000 makes the frame brighter. A caller-given buffer of the exact
            // size is filled in place.
            Pylon.DeviceFeatureFromString(hDev, "TestImageSelector", "Off");
            var given = new PylonBuffer<byte>(640 * 480, true);
            Pylon.DeviceGrabSingleFrame(hDev, 0, ref given, out result, 1000);
            byte dark = given.Array[1000];
            Assert.Equal(dark, given.Array[5]);
            Pylon.DeviceSetFloatFeature(hDev, "ExposureTime", 10000);
            Pylon.DeviceGrabSingleFrame(hDev, 0, ref given, out result, 1000);
            Assert.True(given.Array[1000] > dark);

            // With trigger mode on and no trigger sent, the grab returns false only after about
            // its 200 ms timeout; 150 ms leaves room for timer slack.
            Pylon.DeviceFeatureFromString(hDev, "TriggerMode", "On");
            var start = DateTime.Now;
            Assert.False(Pylon.DeviceGrabSingleFrame(hDev, 0, ref given, out result, 200));
            Assert.True((DateTime.Now - start).TotalMilliseconds >= 150);
        }

        [Fact]
        public void StreamGrabberDeliversQueuedBuffersInOrder()
        {
            var hDev = CameraTests.Open(0, All);
            Assert.Equal(1u, Pylon.DeviceGetNumStreamGrabberChannels(hDev));
            var buffers = new List<PylonBuffer<byte>>();
            var handles = new List<PYLON_STREAMBUFFER_HANDLE>();
            var hStg = Prepare(hDev, 3, buffers, handles);
            Assert.True(Pylon.StreamGrabberIsOpen(hStg));
            Assert.Equal(3u, Pylon.StreamGrabberGetMaxNumBuffer(hStg));
            Assert.Equal(640u * 480, Pylon.StreamGrabberGetMaxBufferSize(hStg));
            var wait = Pylon.StreamGrabberGetWaitObject(hStg);
            // The wait object stays unsignaled until acquisition starts. While a grab is prepared,
            // Width is not writable; it becomes writable after FinishGrab at 282.
            Assert.False(Pylon.WaitObjectWait(wait, 0));
            Assert.Throws<COMException>(() => Pylon.DeviceSetIntegerFeature(hDev, "Width", 320));
            Assert.Contains("not writable", GenApi.GetLastErrorMessage());

            Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStart");
            Assert.True(Pylon.WaitObjectWait(wait, 1000));
            PylonGrabResult_t result;
            for (int i = 0; i < 3; i++)
            {
                Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
                Assert.Equal(i, result.Context);
                // Each result's handle is the one registered for that queue position. The byte at
                // index 7 (row 0, column 7) of frame i + 1 is i + 1 + 7.
                Assert.True(result.hBuffer == handles[i]);
                Assert.Equal((uint)i + 1, result.FrameNr);
                Assert.Equal((ulong)i + 1, result.BlockID);
                Assert.Equal(640, result.SizeX);
                Assert.Equal(480, result.SizeY);
                Assert.Equal(EPylonPayloadType.PayloadType_Image, result.PayloadType);
                Assert.Equal(i + 1 + 7, buffers[i].Array[7]);
            }
            // All three buffers are used up, so there is no further result and the wait object is
            // reset.
            Assert.False(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Assert.False(Pylon.WaitObjectWait(wait, 0));
            // Requeuing buffer 1 with context 11 while acquisition runs yields frame 4 at once,
            // and the stream statistic counts 4 buffers in total.
            Pylon.StreamGrabberQueueBuffer(hStg, handles[1], 11);
            Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Assert.Equal(11, result.Context);
            Assert.Equal(4u, result.FrameNr);
            var count = GenApi.NodeMapGetNode(Pylon.StreamGrabberGetNodeMap(hStg), "Statistic_Total_Buffer_Count");
            Assert.Equal(4, GenApi.IntegerGetValue(count));

            // After AcquisitionStop a queued buffer gets no frame. CancelGrab returns it with
            // status Canceled and its context 0, and only then may buffers be deregistered and the
            // grab finished and closed.
            Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStop");
            Pylon.StreamGrabberQueueBuffer(hStg, handles[0], 0);
            Assert.False(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Pylon.StreamGrabberCancelGrab(hStg);
            Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Assert.Equal(EPylonGrabStatus.Canceled, result.Status);
            Assert.Equal(0, result.Context);
            foreach (var h in handles)
                Pylon.StreamGrabberDeregisterBuffer(hStg, h);
            Pylon.StreamGrabberFinishGrab(hStg);
            Pylon.DeviceSetIntegerFeature(hDev, "Width", 320);
            Pylon.StreamGrabberClose(hStg);
            Assert.False(Pylon.StreamGrabberIsOpen(hStg));
        }

        [Fact]
        public void TriggersAndAcquisitionModeDecideWhenFramesCome()
        {
            var hDev = CameraTests.Open(1, All);
            // With triggering on, nothing arrives until TriggerSoftware; each trigger fills
            // exactly one buffer, in queue order.
            Pylon.DeviceFeatureFromString(hDev, "TriggerMode", "On");
            var hStg = Prepare(hDev, 3, new List<PylonBuffer<byte>>(), new List<PYLON_STREAMBUFFER_HANDLE>());
            Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStart");
            PylonGrabResult_t result;
            Assert.False(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Pylon.DeviceExecuteCommandFeature(hDev, "TriggerSoftware");
            Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Assert.Equal(0, result.Context);
            Assert.False(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Pylon.DeviceExecuteCommandFeature(hDev, "TriggerSoftware");
            Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Assert.Equal(1, result.Context);

            Pylon.DeviceFeatureFromString(hDev, "TriggerMode", "Off");
            // In SingleFrame mode, AcquisitionStart yields one frame (context 2). Requeuing that
            // buffer afterwards yields no further frame.
            Pylon.DeviceFeatureFromString(hDev, "AcquisitionMode", "SingleFrame");
            Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStart");
            Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Assert.Equal(2, result.Context);
            var last = result.hBuffer;
            Assert.False(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Pylon.StreamGrabberQueueBuffer(hStg, last, 5);
            Assert.False(Pylon.StreamGrabberRetrieveResult(hStg, out result));
        }

        [Fact]
        public void StreamGrabberCallsOutOfOrderOrTooSmallFail()
        {
            // A device opened without stream access cannot hand out a stream grabber.
            var noStream = CameraTests.Open(0, Pylon.cPylonAccessModeControl);
            HResult(() => Pylon.DeviceGetStreamGrabber(noStream, 0));
            Assert.Contains("stream access", GenApi.GetLastErrorMessage());
            Pylon.DeviceClose(noStream);

            var hDev = CameraTests.Open(0, All);
            var hStg = Pylon.DeviceGetStreamGrabber(hDev, 0);
            // PrepareGrab fails on a grabber that is not open.
            HResult(() => Pylon.StreamGrabberPrepareGrab(hStg));
            Assert.Contains("closed", GenApi.GetLastErrorMessage());
            Pylon.StreamGrabberOpen(hStg);
            PylonBuffer<byte> small = new PylonBuffer<byte>(100, true);
            // Registering fails before PrepareGrab, yet the same 100-byte buffer is accepted after
            // it. Its small size only shows up as the Failed result with a nonzero error code at
            // 343.
            HResult(() => Pylon.StreamGrabberRegisterBuffer(hStg, ref small));
            Pylon.StreamGrabberSetMaxNumBuffer(hStg, 1);
            Pylon.StreamGrabberPrepareGrab(hStg);
            HResult(() => Pylon.StreamGrabberSetMaxNumBuffer(hStg, 2));
            var hBuf = Pylon.StreamGrabberRegisterBuffer(hStg, ref small);
            PylonBuffer<byte> another = null;
            // With MaxNumBuffer 1, a second registration fails, and the error message names
            // MaxNumBuffer.
            HResult(() => Pylon.StreamGrabberRegisterBuffer(hStg, ref another));
            Assert.Contains("MaxNumBuffer", GenApi.GetLastErrorMessage());
            Pylon.StreamGrabberQueueBuffer(hStg, hBuf, 0);
            // While a buffer is queued, deregistering it, finishing the grab and closing the
            // grabber all fail.
            HResult(() => Pylon.StreamGrabberDeregisterBuffer(hStg, hBuf));
            HResult(() => Pylon.StreamGrabberFinishGrab(hStg));
            HResult(() => Pylon.StreamGrabberClose(hStg));
            Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStart");
            PylonGrabResult_t result;
            Assert.True(Pylon.StreamGrabberRetrieveResult(hStg, out result));
            Assert.Equal(EPylonGrabStatus.Failed, result.Status);
            Assert.NotEqual(0u, result.ErrorCode);
        }

        [Fact]
        public void CameraEventsReachTheEventNodes()
        {
            var hDev = CameraTests.Open(0, All);
            var hMap = Pylon.DeviceGetNodeMap(hDev);
            Pylon.DeviceFeatureFromString(hDev, "EventNotification", "On");
            var hEvg = Pylon.DeviceGetEventGrabber(hDev);
            // The buffer count is set before opening and is mirrored in the grabber's NumBuffer
            // node.
            Pylon.EventGrabberSetNumBuffers(hEvg, 2);
            Assert.Equal(2u, Pylon.EventGrabberGetNumBuffers(hEvg));
            Assert.Equal(2, GenApi.IntegerGetValue(GenApi.NodeMapGetNode(Pylon.EventGrabberGetNodeMap(hEvg), "NumBuffer")));
            Pylon.EventGrabberOpen(hEvg);
            Assert.True(Pylon.EventGrabberIsOpen(hEvg));
            var wait = Pylon.EventGrabberGetWaitObject(hEvg);
            PylonBuffer<byte> buffer = null;
            PylonGrabResult_t frame;
            var frames = new List<PylonGrabResult_t>();
            for (int i = 0; i < 3; i++)
            {
                Pylon.DeviceGrabSingleFrame(hDev, 0, ref buffer, out frame, 1000);
                frames.Add(frame);
            }
            // Grabbing the three frames leaves events pending, so the wait object is signaled.
            Assert.True(Pylon.WaitObjectWait(wait, 0));

            var hEva = Pylon.DeviceCreateEventAdapter(hDev);
            var frameId = GenApi.NodeMapGetNode(hMap, "ExposureEndEventFrameID");
            var seen = new List<string>();
            var handler = new NodeCallbackHandler();
            handler.CallbackEvent += h => seen.Add(GenApi.NodeGetName(h));
            // The same handler is registered on both nodes, so seen records the order in which
            // delivery updates them: frame ID first, then timestamp.
            GenApi.NodeRegisterCallback(frameId, handler);
            GenApi.NodeRegisterCallback(GenApi.NodeMapGetNode(hMap, "ExposureEndEventTimestamp"), handler);
            PylonEventResult_t result = null;
            // The first event carries a nonzero error code, yet delivering it still sets frame ID
            // 1 and the first frame's timestamp.
            Assert.True(Pylon.EventGrabberRetrieveEvent(hEvg, ref result));
            Assert.NotEqual(0u, result.ErrorCode);
            Pylon.EventAdapterDeliverMessage(hEva, result);
            Assert.Equal(new[] { "ExposureEndEventFrameID", "ExposureEndEventTimestamp" }, seen);
            Assert.Equal(1, GenApi.IntegerGetValue(frameId));
            Assert.Equal(frames[0].TimeStamp, Pylon.DeviceGetIntegerFeature(hDev, "ExposureEndEventTimestamp"));
            // The second event has error code 0 and sets frame ID 2. After it no event remains for
            // the three frames and the wait object is reset.
            Assert.True(Pylon.EventGrabberRetrieveEvent(hEvg, ref result));
            Assert.Equal(0u, result.ErrorCode);
            Pylon.EventAdapterDeliverMessage(hEva, result);
            Assert.Equal(2, GenApi.IntegerGetValue(frameId));
            Assert.False(Pylon.EventGrabberRetrieveEvent(hEvg, ref result));
            Assert.False(Pylon.WaitObjectWait(wait, 0));
            Pylon.DeviceDestroyEventAdapter(hDev, hEva);
            Pylon.EventGrabberClose(hEvg);

            // A device opened without event access cannot hand out an event grabber.
            var noEvents = CameraTests.Open(1, Pylon.cPylonAccessModeControl);
            HResult(() => Pylon.DeviceGetEventGrabber(noEvents));
            Assert.Contains("event access", GenApi.GetLastErrorMessage());
        }

        [Fact]
        public void ChunkParserReadsTheChunksOfAFrame()
        {
            var hDev = CameraTests.Open(0, All);
            var hMap = Pylon.DeviceGetNodeMap(hDev);
            long plain = Pylon.DeviceGetIntegerFeature(hDev, "PayloadSize");
            Pylon.DeviceSetBooleanFeature(hDev, "ChunkModeActive", true);
            foreach (var chunk in new[] { "Timestamp", "Framecounter", "PayloadCRC16" })
            {
                Pylon.DeviceFeatureFromString(hDev, "ChunkSelector", chunk);
                Pylon.DeviceSetBooleanFeature(hDev, "ChunkEnable", true);
            }
            // Enabling the three chunks makes the payload larger, and the grabbed frame reports
            // chunk-data payload.
            Assert.True(Pylon.DeviceGetIntegerFeature(hDev, "PayloadSize") > plain);
            PylonBuffer<byte> buffer = null;
            PylonGrabResult_t result;
            Pylon.DeviceGrabSingleFrame(hDev, 0, ref buffer, out result, 1000);
            Assert.Equal(EPylonPayloadType.PayloadType_ChunkData, result.PayloadType);

            var hChp = Pylon.DeviceCreateChunkParser(hDev);
            var counter = GenApi.NodeMapGetNode(hMap, "ChunkFramecounter");
            // Chunk nodes are unavailable until a buffer is attached; attaching exposes the frame
            // counter and timestamp of that grab result.
            Assert.False(GenApi.NodeIsAvailable(counter));
            Pylon.ChunkParserAttachBuffer(hChp, buffer);
            Assert.Equal(result.FrameNr, (uint)GenApi.IntegerGetValue(counter));
            Assert.Equal(result.TimeStamp, Pylon.DeviceGetIntegerFeature(hDev, "ChunkTimestamp"));
            Assert.True(Pylon.ChunkParserHasCRC(hChp));
            Assert.True(Pylon.ChunkParserCheckCRC(hChp));
            // Changing one byte makes the CRC check fail, so the check reads the attached buffer
            // at the time of the call.
            buffer.Array[100]++;
            Assert.False(Pylon.ChunkParserCheckCRC(hChp));

            Pylon.DeviceGrabSingleFrame(hDev, 0, ref buffer, out result, 1000);
            // UpdateBuffer swaps in the next frame: the counter becomes 2 and the CRC is valid
            // again.
            Pylon.ChunkParserUpdateBuffer(hChp, buffer);
            Assert.Equal(2, GenApi.IntegerGetValue(counter));
            Assert.True(Pylon.ChunkParserCheckCRC(hChp));
            // Detaching hides the chunk nodes again, and HasCRC fails while no buffer is attached.
            Pylon.ChunkParserDetachBuffer(hChp);
            Assert.False(GenApi.NodeIsAvailable(counter));
            HResult(() => Pylon.ChunkParserHasCRC(hChp));

            // A plain image buffer without chunks is rejected with "no chunk data". After
            // DeviceDestroyChunkParser, the parser handle fails on use.
            HResult(() => Pylon.ChunkParserAttachBuffer(hChp, new PylonBuffer<byte>(new byte[640 * 480])));
            Assert.Contains("no chunk data", GenApi.GetLastErrorMessage());
            Pylon.DeviceDestroyChunkParser(hDev, hChp);
            HResult(() => Pylon.ChunkParserDetachBuffer(hChp));
        }
    }
}
