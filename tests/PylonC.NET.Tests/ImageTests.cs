/*
 * Exercises the image side of the Pylon wrapper against a running runtime: pixel-type queries, the
 * image format converter, image files and raw files, AVI writing, image windows and conversion of
 * frames grabbed from devices. Each test builds small images by hand and passes them through Pylon
 * calls. It then compares the bytes, file header fields or HRESULTs that come back with values
 * worked out in the test. Files go to a temp directory owned by the test instance through P, and
 * Dispose removes it before the runtime is terminated.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static PylonC.NET.EPylonImageFileFormat;
using static PylonC.NET.EPylonPixelType;

namespace PylonC.NET.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the Runtime constructor and the dir initializer
    /// run before every test and Dispose runs after it.
    /// </summary>
    public class ImageTests : Runtime, IDisposable
    {
        /// <summary>
        /// HRESULTs the failing calls are expected to raise; three of them are fixed offsets from
        /// TooSmall, so changing TooSmall moves all four.
        /// </summary>
        const int TooSmall = unchecked((int)0xC2000003), Order = TooSmall + 6, IoError = TooSmall + 7, Unsupported = TooSmall + 8;
        const EPylonPixelType Mono8 = PixelType_Mono8, Rgb8 = PixelType_RGB8packed, Bgr8 = PixelType_BGR8packed;
        const EPylonImageOrientation TopDown = EPylonImageOrientation.ImageOrientation_TopDown, BottomUp = EPylonImageOrientation.ImageOrientation_BottomUp;
        /// <summary>
        /// Created when the instance is built, so each test writes into its own empty directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("ImageTests").FullName;

        /// <summary>
        /// The class lists IDisposable again, so this new method, not Runtime.Dispose, is what
        /// xUnit calls through the interface; it deletes the files first and then calls
        /// base.Dispose to terminate the runtime.
        /// </summary>
        public new void Dispose()
        {
            Directory.Delete(dir, true);
            base.Dispose();
        }

        /// <summary>
        /// Expands gray levels into RGB triplets, e.g. Gray(10, 20) gives 10,10,10,20,20,20, the
        /// form in which Sources states its reference pixels.
        /// </summary>
        static byte[] Gray(params byte[] v) => v.SelectMany(x => new[] { x, x, x }).ToArray();
        static readonly byte[] Rgb = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 250, 128, 0 };
        static PylonBuffer<byte> Buf(params byte[] b) => new PylonBuffer<byte>(b);
        string P(string file) => Path.Combine(dir, file);

        // Each source as a 2x2 image and the RGB pixels it stands for.
        static readonly (EPylonPixelType type, byte[] bytes, byte[] rgb)[] Sources =
        {
            (Mono8, new byte[] { 10, 20, 30, 40 }, Gray(10, 20, 30, 40)),
            (PixelType_Mono12, new byte[] { 0xFF, 0x0F, 0x00, 0x01, 0x10, 0x00, 0xBC, 0x0A }, Gray(255, 16, 1, 171)),
            (PixelType_Mono12p, new byte[] { 0xBC, 0x3A, 0x12, 0x10, 0x00, 0xFF }, Gray(171, 18, 1, 255)),
            (PixelType_BayerRG8, new byte[] { 200, 100, 50, 30 }, new byte[] { 200, 75, 30, 200, 75, 30, 200, 75, 30, 200, 75, 30 }),
            (Rgb8, Rgb, Rgb),
            (Bgr8, new byte[] { 3, 2, 1, 6, 5, 4, 9, 8, 7, 0, 128, 250 }, Rgb),
            (PixelType_BGRA8packed, new byte[] { 3, 2, 1, 9, 6, 5, 4, 9, 9, 8, 7, 9, 0, 128, 250, 9 }, Rgb),
            (PixelType_YUV422packed, new byte[] { 128, 100, 128, 200, 90, 120, 200, 60 }, new byte[] { 100, 100, 100, 200, 200, 200, 221, 82, 53, 161, 22, 0 }),
        };

        /// <summary>
        /// Derives the expected converter output from the RGB reference. Mono8 is a luma rounded
        /// with weights 299/587/114 per thousand, e.g. 250,128,0 gives (74750 + 75136 + 0 + 500) /
        /// 1000 = 150. RGB8 keeps the triplet, BGR8 reverses it, and any other output reverses it
        /// and appends alpha 255.
        /// </summary>
        static byte[] Expected(byte[] rgb, EPylonPixelType output) => rgb.Chunk(3).SelectMany(c => output == Mono8 ? new[] { (byte)((299 * c[0] + 587 * c[1] + 114 * c[2] + 500) / 1000) }
            : output == Rgb8 ? c : output == Bgr8 ? c.Reverse() : c.Reverse().Append((byte)255)).ToArray();

        /// <summary>
        /// Runs one top-down conversion with whatever output format, padding and orientation the
        /// converter holds; target goes by ref, and the result is read from whatever target holds
        /// after the call.
        /// </summary>
        static byte[] Convert(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE conv, byte[] source, EPylonPixelType type, uint w, uint h, uint padding = 0, PylonBuffer<byte> target = null)
        {
            Pylon.ImageFormatConverterConvert(conv, ref target, Buf(source), type, w, h, padding, TopDown);
            return target.Array;
        }

        /// <summary>
        /// Fails the test unless the action throws; ThrowsAny accepts any exception type, while
        /// Fails demands exactly a COMException.
        /// </summary>
        static int HResult(Action action) => Assert.ThrowsAny<Exception>(action).HResult;
        static void Fails(Action action) => Assert.Throws<COMException>(action);
        /// <summary>
        /// Reads four bytes at an offset in host byte order; used both for file fields and for
        /// four-character codes built by Fcc.
        /// </summary>
        static uint U32(byte[] b, int at) => BitConverter.ToUInt32(b, at);

        [Fact]
        public void PixelTypeFactsComeFromTheCodeAndName()
        {
            // Covers one format from each family; the name lookup ignores the case difference in
            // mono12P and maps an unknown name to Undefined, while BitsPerPixel on Undefined
            // throws.
            Assert.Equal(new[] { 12, 8, 16, 32 }, new[] { PixelType_Mono12p, PixelType_BayerRG8, PixelType_YUV422packed, PixelType_BGRA8packed }.Select(Pylon.BitsPerPixel));
            Assert.True(Pylon.IsMono(PixelType_Mono12p) && !Pylon.IsMono(PixelType_BayerRG8) && !Pylon.IsMono(PixelType_YUV422packed));
            Assert.True(Pylon.IsBayer(PixelType_BayerRG8) && !Pylon.IsBayer(PixelType_Mono12p) && !Pylon.IsBayer(Rgb8));
            Assert.Equal(new[] { PixelType_Mono12p, PixelType_BayerRG8, PixelType_YUV422packed, PixelType_Undefined }, new[] { "mono12P", "BayerRG8", "YUV422packed", "Mono7" }.Select(Pylon.PixelTypeFromString));
            Fails(() => Pylon.BitsPerPixel(PixelType_Undefined));
        }

        [Fact]
        public void ImageFormatConverterTurnsEverySourceIntoEveryOutput()
        {
            var conv = Pylon.ImageFormatConverterCreate();
            foreach (var output in new[] { Mono8, Rgb8, Bgr8, PixelType_BGRA8packed })
            {
                Pylon.ImageFormatConverterSetOutputPixelFormat(conv, output);
                // One converter serves all sixteen pairs; only its output format changes between
                // passes, and the assertion message names the failing pair.
                foreach (var (type, bytes, rgb) in Sources)
                    Assert.True(Expected(rgb, output).SequenceEqual(Convert(conv, bytes, type, 2, 2)), $"{type} -> {output}");
            }
            Pylon.ImageFormatConverterDestroy(conv);
        }

        [Fact]
        public void ImageFormatConverterPadsFlipsAndChecksItsBuffers()
        {
            var conv = Pylon.ImageFormatConverterCreate();
            // The node map mirrors the API: a format set through the setter reads back from the
            // node, and a format written to the node reads back through the getter.
            var map = Pylon.ImageFormatConverterGetNodeMap(conv);
            var format = GenApi.NodeMapGetNode(map, "OutputPixelFormat");
            Pylon.ImageFormatConverterSetOutputPixelFormat(conv, PixelType_BGRA8packed);
            Assert.Equal("BGRA8packed", GenApi.NodeToString(format));
            GenApi.NodeFromString(format, "RGB8packed");
            Assert.Equal(Rgb8, Pylon.ImageFormatConverterGetOutputPixelFormat(conv));
            Pylon.ImageFormatConverterSetOutputPaddingX(conv, 2);
            Assert.Equal(2, GenApi.IntegerGetValue(GenApi.NodeMapGetNode(map, "OutputPaddingX")));
            // The output is now RGB8 with 2 padding bytes, so a 3x3 image needs (3 * 3 + 2) * 3 =
            // 33 bytes; Mono8 here is the source type.
            Assert.Equal(33u, Pylon.ImageFormatConverterGetBufferSizeForConversion(conv, Mono8, 3, 3));

            // 2x2 RGB with 1 padding byte per line in, 2 zero bytes out
            var source = new byte[] { 1, 2, 3, 4, 5, 6, 99, 7, 8, 9, 10, 11, 12, 99 };
            // Prefilled with 99 so the zeros in the padding positions prove the converter wrote
            // them.
            var target = Buf(Enumerable.Repeat((byte)99, 16).ToArray());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0, 0, 7, 8, 9, 10, 11, 12, 0, 0 }, Convert(conv, source, Rgb8, 2, 2, 1, target));
            GenApi.NodeFromString(GenApi.NodeMapGetNode(map, "OutputOrientation"), "BottomUp");
            // Only OutputOrientation on the node changed; the source is still passed as TopDown,
            // and the two output lines come back swapped.
            Assert.Equal(new byte[] { 7, 8, 9, 10, 11, 12, 0, 0, 1, 2, 3, 4, 5, 6, 0, 0 }, Convert(conv, source, Rgb8, 2, 2, 1));

            var small = Buf(new byte[15]);
            // 15 bytes is one short of the 16 needed for the padded 2x2 output.
            Assert.Equal(TooSmall, HResult(() => Pylon.ImageFormatConverterConvert(conv, ref small, Buf(source), Rgb8, 2, 2, 1, TopDown)));
            // Height 3 needs 3 * 7 = 21 source bytes, but source holds only 14.
            Fails(() => Convert(conv, source, Rgb8, 2, 3, 1));
            // Mono16 is rejected as a source with Unsupported and the error message names it; the
            // setter refuses it as an output as well.
            Assert.Equal(Unsupported, HResult(() => Convert(conv, source, PixelType_Mono16, 2, 2)));
            Assert.Contains("Mono16", GenApi.GetLastErrorMessage());
            Fails(() => Pylon.ImageFormatConverterSetOutputPixelFormat(conv, PixelType_Mono16));
            Pylon.ImageFormatConverterDestroy(conv);
        }

        // loaded or not, type, width, height, bytes needed; padding 0 and top-down always
        (bool, EPylonPixelType, uint, uint, int) Load(string file, ref PylonBuffer<byte> buffer)
        {
            // Every loaded image must come back unpadded and top-down whatever the file held, so
            // the helper checks that once here instead of returning those values.
            bool loaded = Pylon.ImagePersistenceLoad(P(file), ref buffer, out var size, out var type, out uint w, out uint h, out uint padding, out var orientation);
            Assert.Equal((0u, TopDown), (padding, orientation));
            // size is the number of bytes the image needs; it is still reported when loading
            // fails, which the PNG case with an 11-byte buffer relies on.
            return (loaded, type, w, h, (int)size);
        }

        [Fact]
        public void ImageFilesKeepGrayAndColourImages()
        {
            foreach (var format in new[] { ImageFileFormat_Bmp, ImageFileFormat_Tiff, ImageFileFormat_Png, ImageFileFormat_Jpeg })
                foreach (var (type, ch) in new[] { (Mono8, 1), (Rgb8, 3) })
                {
                    // 5x3, given bottom-up with 1 padding byte per line, loaded top-down
                    var pixels = Enumerable.Range(0, 15 * ch).Select(i => (byte)(40 + 2 * i)).ToArray();
                    // Builds the bottom-up input: lines in reverse order, each followed by one 255
                    // padding byte, so for Mono8 the first given line is pixels 10 to 14.
                    var given = Enumerable.Range(0, 3).Reverse().SelectMany(y => pixels.Skip(y * 5 * ch).Take(5 * ch).Append((byte)255)).ToArray();
                    // The enum name plus channel count, e.g. ImageFileFormat_Bmp1, which the BMP
                    // checks below read back.
                    string file = $"{format}{ch}";
                    Pylon.ImagePersistenceSave(format, P(file), Buf(given), type, 5, 3, 1, BottomUp);
                    PylonBuffer<byte> loaded = null;
                    Assert.Equal((true, type, 5u, 3u, 15 * ch), Load(file, ref loaded));
                    // JPEG is lossy, so its pixels only need to be within 6 of the source; every
                    // other format must round-trip exactly.
                    if (format == ImageFileFormat_Jpeg)
                        Assert.All(pixels.Zip(loaded.Array), p => Assert.InRange(p.First - p.Second, -6, 6));
                    else
                        Assert.Equal(pixels, loaded.Array);
                }
            // BMP: 8-bit with a 256-entry palette or 24-bit, lines padded to 4 bytes.
            var bmp = File.ReadAllBytes(P("ImageFileFormat_Bmp1"));
            // Offset 28 holds the BMP bit count; the Mono8 file is a 14-byte file header, a
            // 40-byte info header, a 1024-byte palette and 3 lines of 5 bytes padded to 8.
            Assert.Equal((8, 14 + 40 + 1024 + 3 * 8), (BitConverter.ToInt16(bmp, 28), bmp.Length));
            bmp = File.ReadAllBytes(P("ImageFileFormat_Bmp3"));
            // No palette for 24-bit: 3 lines of 15 bytes, each padded to 16.
            Assert.Equal((24, 14 + 40 + 3 * 16), (BitConverter.ToInt16(bmp, 28), bmp.Length));
        }

        [Fact]
        public void JpegQualityComesFromTheOptions()
        {
            // Values i * 7 mod 251 vary from pixel to pixel, so the JPEG size depends on the
            // quality setting.
            var image = Buf(Enumerable.Range(0, 64 * 64).Select(i => (byte)(i * 7 % 251)).ToArray());
            long Save(string file, PylonImagePersistenceOptions_t options)
            {
                Pylon.ImagePersistenceSave(ImageFileFormat_Jpeg, P(file), image, Mono8, 64, 64, 0, TopDown, options);
                return new FileInfo(P(file)).Length;
            }
            // Quality 100 must give more than twice the bytes of quality 10.
            long low = Save("q10", new() { Quality = 10 }), high = Save("q100", new() { Quality = 100 });
            Save("default", null);
            Save("q90", new());
            Assert.True(high > 2 * low, $"{high} vs {low}");
            // The file named q90 comes from default-constructed options and must match the
            // null-options file byte for byte.
            Assert.Equal(File.ReadAllBytes(P("q90")), File.ReadAllBytes(P("default")));
        }

        [Fact]
        public void RawFilesAndLoadErrors()
        {
            // Mono12 2x2 with 2 padding bytes per line: raw is big-endian, unpadded
            var mono12 = new byte[] { 0x23, 0x01, 0x56, 0x04, 0, 0, 0x89, 0x07, 0xBC, 0x0A, 0, 0 };
            string raw = P("raw");
            Pylon.ImagePersistenceSave(ImageFileFormat_Raw, raw, Buf(mono12), PixelType_Mono12, 2, 2, 2, TopDown);
            // Each line's 2 padding bytes are dropped and each 16-bit value swaps bytes, e.g.
            // 0x23,0x01 becomes 0x01,0x23.
            Assert.Equal(new byte[] { 0x01, 0x23, 0x04, 0x56, 0x07, 0x89, 0x0A, 0xBC }, File.ReadAllBytes(raw));
            // For a 1x2 RGB8 image, the padding byte 9 after each 3-byte line is dropped, leaving
            // 6 bytes.
            Pylon.ImagePersistenceSave(ImageFileFormat_Raw, raw, Buf(new byte[] { 1, 2, 3, 9, 4, 5, 6, 9 }), Rgb8, 1, 2, 1, TopDown);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, File.ReadAllBytes(raw));

            Pylon.ImagePersistenceSave(ImageFileFormat_Png, P("png"), Buf(new byte[12]), Rgb8, 2, 2, 0, TopDown);
            var small = Buf(new byte[11]);
            // A 2x2 RGB8 image needs 12 bytes; with an 11-byte buffer the load returns false but
            // still reports type, size and bytes needed.
            Assert.Equal((false, Rgb8, 2u, 2u, 12), Load("png", ref small));

            PylonBuffer<byte> buffer = null;
            // The raw file holds only pixel bytes, and loading it gives Unsupported; a missing
            // file gives IoError, and its name appears in the last error message.
            Assert.Equal(Unsupported, HResult(() => Load("raw", ref buffer)));
            Assert.Equal(IoError, HResult(() => Load("missing", ref buffer)));
            Assert.Contains("missing", GenApi.GetLastErrorMessage());
        }

        /// <summary>
        /// Packs a four-character tag in the byte order U32 reads, so it compares directly with
        /// fields read from the file.
        /// </summary>
        static uint Fcc(string s) => U32(Encoding.ASCII.GetBytes(s), 0);
        /// <summary>
        /// Gives the first offset where the four bytes match the tag and throws if there is none;
        /// the range ends at Length - 3 so the last four-byte read stays inside the array.
        /// </summary>
        static int Find(byte[] b, string tag) => Enumerable.Range(0, b.Length - 3).First(i => U32(b, i) == Fcc(tag));

        static uint[] KeyFlags(byte[] avi)
        {
            int idx = Find(avi, "idx1");
            // The idx1 size at +4 divided by 16 gives the entry count; the data starts at +8 and
            // each entry's flags sit 4 bytes in, hence +12 + 16 * i.
            return Enumerable.Range(0, (int)U32(avi, idx + 4) / 16).Select(i => U32(avi, idx + 12 + 16 * i)).ToArray();
        }

        [Fact]
        public void AviWriterWritesIndexedBottomUpFrames()
        {
            string file = P("a.avi");
            var writer = Pylon.AviWriterCreate();
            Pylon.AviWriterOpen(writer, file, 25, Rgb8, 5, 3, TopDown);
            var image = Buf(Enumerable.Range(0, 45).Select(i => (byte)i).ToArray());
            for (int i = 0; i < 3; i++)
                Pylon.AviWriterAdd(writer, image, Rgb8, 5, 3, 0, TopDown, EPylonKeyFrameSelection.KeyFrameSelection_Auto);
            // Each 5x3 RGB frame takes 48 bytes: 15-byte lines padded to 16, times 3.
            Assert.Equal((3u, 3u * 48), (Pylon.AviWriterGetCountOfAddedImages(writer), Pylon.AviWriterGetImageDataBytesWritten(writer)));
            Pylon.AviWriterDestroy(writer);

            var avi = File.ReadAllBytes(file);
            // The RIFF size counts the whole file except the 8-byte chunk header.
            Assert.Equal((Fcc("RIFF"), (uint)avi.Length - 8, Fcc("AVI ")), (U32(avi, 0), U32(avi, 4), U32(avi, 8)));
            int avih = Find(avi, "avih"), strh = Find(avi, "strh"), strf = Find(avi, "strf"), movi = Find(avi, "movi");
            // Main header offsets 16, 32 and 36 hold total frames, width and height: 3, 5 and 3.
            Assert.Equal(new uint[] { 3, 5, 3 }, new[] { 16, 32, 36 }.Select(o => U32(avi, avih + 8 + o)));
            // Stream header: type vids, handler DIB and length 3 at offset 32.
            Assert.Equal(new[] { Fcc("vids"), Fcc("DIB "), 3u }, new[] { 0, 4, 32 }.Select(o => U32(avi, strh + 8 + o)));
            // The bitmap header in strf has biBitCount 24 at offset 14.
            Assert.Equal(24, BitConverter.ToInt16(avi, strf + 8 + 14));
            // first frame: the bottom line first, as BGR, padded to 16 bytes
            Assert.Equal((Fcc("00db"), 48u), (U32(avi, movi + 4), U32(avi, movi + 8)));
            // The bottom line starts at source byte 30, and each triplet is reversed to BGR, so
            // 30,31,32 becomes 32,31,30.
            Assert.Equal(new byte[] { 32, 31, 30, 35, 34, 33 }, avi.Skip(movi + 12).Take(6));
            // Byte 15 of the frame is the padding after the 15-byte first line.
            Assert.Equal(0, avi[movi + 12 + 15]);
            // Auto selection marks each of the three frames with key-frame flag 0x10.
            Assert.Equal(new uint[] { 0x10, 0x10, 0x10 }, KeyFlags(avi));
        }

        [Fact]
        public void AviWriterOptionsAndRules()
        {
            string file = P("b.avi");
            var writer = Pylon.AviWriterCreate();
            var options = new PylonAviCompressionOptions_t { showDialog = true, autoKeyFrameInsertionRate = 2, formatBuffer = new byte[] { 1, 2, 3 } };
            Pylon.AviWriterOpen(writer, file, 10, Mono8, 4, 2, TopDown, ref options);
            // On return the options carry the chosen stream type and handler and the dialog
            // result, while formatBuffer still holds the bytes passed in.
            Assert.Equal((Fcc("vids"), Fcc("DIB "), true), (options.fccType, options.fccHandler, options.userDialogReturnOk));
            Assert.Equal(new byte[] { 1, 2, 3 }, options.formatBuffer);
            // Opening a writer that is already open gives Order.
            Assert.Equal(Order, HResult(() => Pylon.AviWriterOpen(writer, file, 10, Mono8, 4, 2, TopDown)));

            // Only BGR8, padding 0, bottom-up at the opened 4x2 size counts as addable without
            // conversion; changing orientation, padding, type or height each makes it false.
            Assert.Equal(new[] { true, false, false, false, false }, new[] { (Bgr8, 2u, 0u, BottomUp), (Bgr8, 2u, 0u, TopDown),
                (Bgr8, 2u, 1u, BottomUp), (Mono8, 2u, 0u, BottomUp), (Bgr8, 3u, 0u, BottomUp) }
                .Select(c => Pylon.AviWriterCanAddWithoutConversion(writer, c.Item1, 4, c.Item2, c.Item3, c.Item4)));

            var image = Buf(new byte[8]);
            foreach (var key in new[] { 2, 2, 2, 0, 1 })
                Pylon.AviWriterAdd(writer, image, Mono8, 4, 2, 0, TopDown, (EPylonKeyFrameSelection)key);
            // Width and height swapped against the opened 4x2 fails.
            Fails(() => Pylon.AviWriterAdd(writer, image, Mono8, 2, 4, 0, TopDown, 0));
            Pylon.AviWriterClose(writer);
            Assert.False(Pylon.AviWriterIsOpen(writer));
            // Adding after Close gives Order.
            Assert.Equal(Order, HResult(() => Pylon.AviWriterAdd(writer, image, Mono8, 4, 2, 0, TopDown, 0)));
            Assert.Equal(new uint[] { 0x10, 0, 0x10, 0, 0x10 }, KeyFlags(File.ReadAllBytes(file)));

            options = new PylonAviCompressionOptions_t { fccHandler = Fcc("XVID") };
            // An unsupported handler code is refused at Open and named in the error message.
            Assert.Equal(Unsupported, HResult(() => Pylon.AviWriterOpen(writer, file, 10, Mono8, 4, 2, TopDown, ref options)));
            Assert.Contains("XVID", GenApi.GetLastErrorMessage());
            Pylon.AviWriterDestroy(writer);
        }

        [Fact]
        public void ImageWindowsExistFromCreateToClose()
        {
            // Window 0 has no handle before ImageWindowCreate and none after ImageWindowClose.
            Fails(() => Pylon.ImageWindowGetWindowHandle(0));
            Pylon.ImageWindowCreate(0, Pylon.cPylonImageWindowUseDefault, Pylon.cPylonImageWindowUseDefault, 200, 100);
            Assert.NotEqual(IntPtr.Zero, Pylon.ImageWindowGetWindowHandle(0));
            Pylon.ImageWindowSetImage(0, Buf(new byte[12]), Mono8, 3, 3, 1, TopDown);
            // 3x3 Mono8 with 1 padding byte per line needs (3 + 1) * 3 = 12 bytes, so 11 fails.
            Fails(() => Pylon.ImageWindowSetImage(0, Buf(new byte[11]), Mono8, 3, 3, 1, TopDown));
            Pylon.ImageWindowShow(0);
            Pylon.ImageWindowHide(0);
            Pylon.ImageWindowClose(0);
            Fails(() => Pylon.ImageWindowGetWindowHandle(0));
            // Index 32 cannot be created, and window 31 cannot display an image.
            Fails(() => Pylon.ImageWindowCreate(32, 0, 0, 100, 100));
            Fails(() => Pylon.ImageWindowDisplayImage(31, Buf(new byte[4]), Mono8, 2, 2, 0, TopDown));
        }

        /// <summary>
        /// Combines the control and stream access flags for every device these tests open.
        /// </summary>
        static PYLON_DEVICE_HANDLE Open(uint index) => CameraTests.Open(index, Pylon.cPylonAccessModeControl | Pylon.cPylonAccessModeStream);

        [Fact]
        public void PixelFormatConverterConvertsTheDevicesFrames()
        {
            var conv = Pylon.ImageFormatConverterCreate();
            foreach (var (index, format, output) in new[] { (0u, "Mono12p", Mono8), (1u, "BayerRG8", Bgr8), (1u, "YUV422packed", Bgr8) })
            {
                var dev = Open(index);
                Pylon.DeviceFeatureFromString(dev, "PixelFormat", format);
                Pylon.DeviceFeatureFromString(dev, "TestImageSelector", "Testimage1");
                PylonBuffer<byte> frame = null, target = null;
                Assert.True(Pylon.DeviceGrabSingleFrame(dev, 0, ref frame, out var result, 1000));
                var pfc = Pylon.PixelFormatConverterCreate(dev, 1);
                uint w = (uint)result.SizeX, h = (uint)result.SizeY;
                // The converter's output size is width * height bytes for Mono8 and three times
                // that for BGR8.
                Assert.Equal(w * h * (output == Mono8 ? 1u : 3u), Pylon.PixelFormatConverterGetOutputBufferSize(pfc));
                Pylon.PixelFormatConverterConvert(pfc, ref target, frame);
                Pylon.ImageFormatConverterSetOutputPixelFormat(conv, output);
                // The device-bound converter must match ImageFormatConverter on the same frame,
                // with the type and size taken from the grab result.
                Assert.Equal(Convert(conv, frame.Array, result.PixelType, w, h), target.Array);
                Pylon.PixelFormatConverterDestroy(pfc);
                Pylon.DeviceClose(dev);
                Pylon.DestroyDevice(dev);
            }
        }

        [Fact]
        public void ImageWindowDisplaysAGrabResult()
        {
            var dev = Open(1);
            PylonBuffer<byte> frame = null;
            Assert.True(Pylon.DeviceGrabSingleFrame(dev, 0, ref frame, out var result, 1000));
            Pylon.ImageWindowCreate(0, 0, 0, 320, 240);
            // This overload takes the pixel type and size from the grab result; a buffer half the
            // frame's length fails.
            Pylon.ImageWindowDisplayImage(0, frame, result);
            Fails(() => Pylon.ImageWindowDisplayImage(0, Buf(new byte[frame.Array.Length / 2]), result));
            Pylon.DeviceClose(dev);
            Pylon.DestroyDevice(dev);
        }
    }
}
