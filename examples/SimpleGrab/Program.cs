/*
 * Grabs NumFrames frames from the first enumerated camera and prints each frame's mean gray value.
 * Setup runs in a fixed order: open the camera for control and stream access, set Mono8 continuous
 * acquisition, size the stream grabber from PayloadSize, then register and queue NumBuffers
 * buffers before starting acquisition. Each result names its buffer through the context index
 * given at queue time, and that buffer goes back in the queue once it has been read. Handles start
 * as null and are filled as setup goes on, so the finally block can give CleanUp whatever exists
 * before Terminate runs.
 */
using System;
using PylonC.NET;

namespace SimpleGrab
{
    /// <summary>
    /// Lists the cameras, grabs a few frames from the first one with a stream grabber, prints each
    /// frame's number, size and mean gray value, and saves the last frame as a PNG file.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// With 3 buffers and 5 frames, the grab only gets past the third frame because each buffer
        /// is queued again after it is read.
        /// </summary>
        const int NumBuffers = 3;
        const int NumFrames = 5;

        static int Main(string[] args)
        {
            string pngPath = args.Length > 0 ? args[0] : "grab.png";
            // These stay null until their create call succeeds, and Try skips null handles, so
            // CleanUp is safe to call after a failure at any step.
            PYLON_DEVICE_HANDLE hDev = null;
            PYLON_STREAMGRABBER_HANDLE hStg = null;
            // The slots start null and are passed by ref to StreamGrabberRegisterBuffer, and the
            // grab loop later reads buffers[result.Context].Array, so registration is what fills
            // each slot.
            var buffers = new PylonBuffer<byte>[NumBuffers];
            var hBufs = new PYLON_STREAMBUFFER_HANDLE[NumBuffers];
            // This is called before the try, so if it throws, Terminate in the finally block never
            // runs unpaired.
            Pylon.Initialize();
            try
            {
                uint numDevices = Pylon.EnumerateDevices();
                if (numDevices == 0)
                {
                    Console.Error.WriteLine("No camera found. Connect a camera and try again.");
                    // The finally block still runs here; all handles are null, so every clean-up
                    // step is skipped.
                    return 1;
                }
                for (uint i = 0; i < numDevices; i++)
                {
                    var hDi = Pylon.GetDeviceInfoHandle(i);
                    Console.WriteLine("Camera {0}: {1}", i, Pylon.DeviceInfoGetPropertyValueByName(hDi, Pylon.cPylonDeviceInfoFriendlyNameKey));
                }

                hDev = Pylon.CreateDeviceByIndex(0);
                Pylon.DeviceOpen(hDev, Pylon.cPylonAccessModeControl | Pylon.cPylonAccessModeStream);
                // Mono8 gives one byte per pixel, which the summing loop below relies on when it
                // indexes the byte array pixel by pixel.
                Pylon.DeviceFeatureFromString(hDev, "PixelFormat", "Mono8");
                Pylon.DeviceFeatureFromString(hDev, "AcquisitionMode", "Continuous");

                hStg = Pylon.DeviceGetStreamGrabber(hDev, 0);
                Pylon.StreamGrabberOpen(hStg);
                var hWait = Pylon.StreamGrabberGetWaitObject(hStg);
                Pylon.StreamGrabberSetMaxNumBuffer(hStg, NumBuffers);
                // PayloadSize is read after PixelFormat is set, so each buffer is sized for the
                // format actually used.
                Pylon.StreamGrabberSetMaxBufferSize(hStg, (uint)Pylon.DeviceGetIntegerFeature(hDev, "PayloadSize"));
                // PrepareGrab must come before any buffer is registered or queued.
                Pylon.StreamGrabberPrepareGrab(hStg);
                for (int i = 0; i < NumBuffers; i++)
                {
                    hBufs[i] = Pylon.StreamGrabberRegisterBuffer(hStg, ref buffers[i]);
                    // The context value i is the buffer's slot in buffers, and results hand it
                    // back as result.Context.
                    Pylon.StreamGrabberQueueBuffer(hStg, hBufs[i], i);
                }

                // Acquisition starts only after all buffers are queued, so the first frames have
                // somewhere to land.
                Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStart");
                for (int frame = 1; frame <= NumFrames; frame++)
                {
                    PylonGrabResult_t result;
                    // Short-circuit: a result is retrieved only if the wait object was signaled
                    // within 1000 ms.
                    if (!Pylon.WaitObjectWait(hWait, 1000) || !Pylon.StreamGrabberRetrieveResult(hStg, out result))
                    {
                        throw new Exception("No frame arrived within a second.");
                    }
                    if (result.Status != EPylonGrabStatus.Grabbed)
                    {
                        throw new Exception(String.Format("Frame {0} failed with error 0x{1:X8}.", result.FrameNr, result.ErrorCode));
                    }
                    var buffer = buffers[result.Context];
                    long sum = 0;
                    // Sums SizeX × SizeY bytes, for example 640 × 480 = 307200 values; a long
                    // holds the sum with room to spare.
                    for (int i = 0; i < result.SizeX * result.SizeY; i++)
                    {
                        sum += buffer.Array[i];
                    }
                    Console.WriteLine("Frame {0}: {1} x {2}, mean gray value {3:F1}", result.FrameNr, result.SizeX, result.SizeY, (double)sum / (result.SizeX * result.SizeY));
                    if (frame == NumFrames)
                    {
                        Pylon.ImagePersistenceSave(EPylonImageFileFormat.ImageFileFormat_Png, pngPath, buffer, result.PixelType,
                            (uint)result.SizeX, (uint)result.SizeY, (uint)result.PaddingX, EPylonImageOrientation.ImageOrientation_TopDown);
                        Console.WriteLine("Saved the last frame as {0}", pngPath);
                    }
                    // Requeues the same buffer with its own context so the lookup by context stays
                    // correct on later frames.
                    Pylon.StreamGrabberQueueBuffer(hStg, result.hBuffer, result.Context);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: {0}", e.Message);
                Console.Error.WriteLine("Last error: {0}", GenApi.GetLastErrorMessage());
                return 1;
            }
            finally
            {
                // CleanUp must run before Terminate because its steps call into the runtime.
                CleanUp(hDev, hStg, hBufs);
                Pylon.Terminate();
            }
        }

        /// <summary>
        /// Stops acquisition and releases the grabber and the camera in the reverse order of their
        /// setup; a step that fails does not keep the later ones from running.
        /// </summary>
        static void CleanUp(PYLON_DEVICE_HANDLE hDev, PYLON_STREAMGRABBER_HANDLE hStg, PYLON_STREAMBUFFER_HANDLE[] hBufs)
        {
            // Serves only as the out target of the drain loop.
            PylonGrabResult_t result;
            Try(hDev, () => Pylon.DeviceExecuteCommandFeature(hDev, "AcquisitionStop"));
            Try(hStg, () => Pylon.StreamGrabberCancelGrab(hStg));
            // Retrieves and discards every result still pending after the cancel, so the buffers
            // are free to deregister.
            Try(hStg, () => { while (Pylon.StreamGrabberRetrieveResult(hStg, out result)) { } });
            // Slots never registered are still null and Try skips them.
            foreach (var hBuf in hBufs)
            {
                Try(hBuf, () => Pylon.StreamGrabberDeregisterBuffer(hStg, hBuf));
            }
            // FinishGrab follows deregistration, then the grabber closes, and the device is closed
            // before it is destroyed.
            Try(hStg, () => Pylon.StreamGrabberFinishGrab(hStg));
            Try(hStg, () => Pylon.StreamGrabberClose(hStg));
            Try(hDev, () => Pylon.DeviceClose(hDev));
            Try(hDev, () => Pylon.DestroyDevice(hDev));
        }

        /// <summary>
        /// Runs one clean-up step for a handle that was made; a failure is reported, not thrown.
        /// </summary>
        static void Try(HandleBase handle, Action step)
        {
            try
            {
                // The null check is inside the try, so one skipped or failing step never stops the
                // caller's next step.
                if (handle != null)
                {
                    step();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Clean-up step failed: {0} ({1})", e.Message, GenApi.GetLastErrorMessage());
            }
        }
    }
}
