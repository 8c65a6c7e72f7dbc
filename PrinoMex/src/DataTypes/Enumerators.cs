using System;
using System.Runtime.InteropServices;

namespace PrinoMex.DataTypes
{
    /// <summary>
    /// Enumerator of the different templates supported in the library
    /// </summary>
    public enum TemplateFormat
    {
        /// <summary>
        /// Values start at 1, so a default zero TemplateFormat is not a valid member.
        /// </summary>
        Default = 1,
        /// <summary>
        /// Pirimid and Finger patterns
        /// </summary>
        GR001 = 2,
        /// <summary>
        /// Pirimid, Finger patterns and Minutiae
        /// </summary>
        GR002 = 3,
        /// <summary>
        /// Minutiae
        /// </summary>
        GR003 = 4,
        /// <summary>
        /// Declared out of numeric order in places, so the order here gives no ranking of formats.
        /// </summary>
        GR006 = 5,
        GR007 = 6,
        Classic = 7,
        /// <summary>
        /// ISO/IEC 19794-2:2005
        /// </summary>
        ISO = 8,
        /// <summary>
        /// ANSI INCITS 378-2004
        /// </summary>
        ANSI = 9
    }

    /// <summary>
    /// Structure to store the extraction parameters
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct ExtractionParameters
    {
        /// <summary>
        /// Flag that indicates whether or not to do minutiae pruning
        /// </summary>
        [FieldOffset(0), MarshalAs(UnmanagedType.I1)]
        public bool Singularities;

        /// <summary>
        /// Flag that indicates whether or not to do process the images
        /// </summary>
        [FieldOffset(1), MarshalAs(UnmanagedType.I1)]
        public bool ProcessedImages;

        /// <summary>
        /// Flag that indicates whether or not to use the FFT image
        /// </summary>
        [FieldOffset(2), MarshalAs(UnmanagedType.I1)]
        public bool FFT;
    }

    /// <summary>
    /// Enumerator for encoding templates to base64/ascii
    /// </summary>
    public enum TemplateEncoding
    {
        /// <summary>
        /// Base 64 Encoding, applied only to Raw templates
        /// </summary>
        Base64 = 0,
        /// <summary>
        /// ASCII Encoding, applied only to Raw templates
        /// </summary>
        ASCII = 1,
        /// <summary>
        /// Plain binary template, no text encoding
        /// </summary>
        Normal = 2
    }

    /// <summary>
    /// Structure for defining GrSerializedMinutiae
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Minutia
    {
        /// <summary>
        /// Position in X axis
        /// </summary>
        public short X;
        /// <summary>
        /// Position in Y axis
        /// </summary>
        public short Y;
        /// <summary>
        /// Array of angles
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public short[] Angles;
        /// <summary>
        /// Type of minutiae (Minutia, Delta, Core)
        /// </summary>
        public MinutiaType Type;
        /// <summary>
        /// Edited flag
        /// </summary>
        public bool Edited;
    }

    /// <summary>
    /// Structure for defining Version of the Library
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Version
    {
        /// <summary>
        /// Major revision
        /// </summary>
        public UInt32 Major;
        /// <summary>
        /// Minor revision
        /// </summary>
        public UInt32 Minor;
        /// <summary>
        /// Build
        /// </summary>
        public UInt32 Build;
        /// <summary>
        /// Revision
        /// </summary>
        public UInt32 Revision;
    }

    /// <summary>
    /// Enumerator for the different types of minutiae
    /// </summary>
    public enum MinutiaType
    {
        /// <summary>
        /// Normal Ridge ending or bifurcation
        /// </summary>
        Minutia = 0,
        /// <summary>
        /// Core
        /// </summary>
        Core = 1,
        /// <summary>
        /// Delta
        /// </summary>
        Delta = 2
    }

    /// <summary>
    /// Structure for defining the quality of a fingerprint
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
	public struct FingerprintQuality
	{
        /// <summary>
        /// Direction of extraction
        /// </summary>
        [FieldOffset(0)]
		public int Direction;

        /// <summary>
        /// Number of times when the finger is moved up/down or down/up
        /// </summary>
        [FieldOffset(4)]
		public int Reversions;

        /// <summary>
        /// Number of Slips
        /// </summary>
        [FieldOffset(8)]
		public int Slips;

        /// <summary>
        /// Number of images received from a fingerprint image
        /// </summary>
        [FieldOffset(12)]
		public int Frames;

        /// <summary>
        /// Dirty start
        /// </summary>
        [FieldOffset(16), MarshalAs(UnmanagedType.I1)]
		public bool DirtyStart;

        /// <summary>
        /// Dirty ending
        /// </summary>
        [FieldOffset(17), MarshalAs(UnmanagedType.I1)]
		public bool DirtyLatter;
    }

    /// <summary>
    /// Structure for defining the parameters used in the verification
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VerifyParameters
    {
        /// <summary>
        /// Threshold accepted for match
        /// </summary>
        public int Threshold;

        /// <summary>
        /// Number of degrees rotation when matching
        /// </summary>
        public int RotationTolerance;
    }

    /// <summary>
    /// Structure for defining the colors used in a matching result
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BiometricDisplayColors
    {
        /// <summary>
        /// Color of the minutiaes that are not match
        /// </summary>
        public int Minutiae;

        /// <summary>
        /// Color of the minutiaes that are matched
        /// </summary>
        public int MatchedMinutiae;

        /// <summary>
        /// Color of the segments that are not matched
        /// </summary>
        public int Segment;

        /// <summary>
        /// Color of the segments that are matched
        /// </summary>
        public int MatchedSegment;

        /// <summary>
        /// Color of the directions that are not matched
        /// </summary>
        public int Direction;

        /// <summary>
        /// Color of the directions that are matched
        /// </summary>
        public int MatchedDirection;
    }

    /// <summary>
    /// Enumerator for the different processed images of the library
    /// </summary>
    public enum ProcessedImageType
    {
        /// <summary>
        /// Quality image
        /// </summary>
        Quality = 0,
        /// <summary>
        /// Orientation image
        /// </summary>
        Directional = 1,
        /// <summary>
        /// Density image
        /// </summary>
        FFT = 2
    }

    /// <summary>
    /// Enumerator for the different image formats of the library
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// Raw image format, 8bit per pixel (256 grayscale levels)
        /// </summary>
        Raw = 0,
        /// <summary>
        /// Raw image format, 24 bits per pixel (RGB)
        /// </summary>
        RGB = 1,
        /// <summary>
        /// 8bit per pixel images
        /// </summary>
        BMP = 2,
        /// <summary>
        /// 24bit per pixel images
        /// </summary>
        BMP24Bits = 3,
        /// <summary>
        /// GIF is supported for input images
        /// </summary>
        GIF = 4,
        /// <summary>
        /// JPEG images
        /// </summary>
        JPEG = 5,
        /// <summary>
        /// JPEG2000 images
        /// </summary>
        JPEG2000 = 6,
        /// <summary>
        /// PNG images
        /// </summary>
        PNG = 7,
        /// <summary>
        /// TIFF images
        /// </summary>
        TIFF = 8,
        /// <summary>
        /// WSQ (Wavelet Scalar Quantization) images compatible with FBI specifications
        /// </summary>
        WSQ = 9
    }

    /// <summary>
    /// Enumerator for the different types of fingerprint capture
    /// </summary>
    public enum CaptureType
    {
        /// <summary>
        /// Slapped (no fingers rolled) fingerprint images
        /// </summary>
        Slapped = 0x0,
        /// <summary>
        /// Rolled (1 finger rolled)
        /// </summary>
        Rolled = 0x1,
        /// <summary>
        /// 2-Fingers simultaneous capture
        /// </summary>
        TwoFingers = 0x2,
        /// <summary>
        /// 4-Fingers simultaneous capture
        /// </summary>
        FourFingers = 0x3,
        /// <summary>
        /// 2-Fingers simultaneous capture (thumbs)
        /// </summary>
        TwoThumbs = 0x4,
        /// <summary>
        /// Complete Right palm upper zone
        /// </summary>
        PalmRightUp = 0x5,
        /// <summary>
        /// Complete Right palm lower zone
        /// </summary>
        PalmRightLower = 0x6,
        /// <summary>
        /// Right palm writers zone
        /// </summary>
        PalmRightWriters = 0x7,
        /// <summary>
        /// Complete Left palm upper zone
        /// </summary>
        PalmLeftUp = 0x8,
        /// <summary>
        /// Complete Left palm lower zone
        /// </summary>
        PalmLeftLower = 0x9,
        /// <summary>
        /// Left palm writers zone
        /// </summary>
        PalmLeftWriters = 0x0A,
        /// <summary>
        /// Automatic modes disabled
        /// </summary>
        Disabled = 0x0B
    }

    /// <summary>
    /// Event type of the fingers
    /// </summary>
    public enum FingerEventType
    {
        /// <summary>
        /// Finger placed
        /// </summary>
        FingerDown = 0x0B,
        /// <summary>
        /// Finger removed
        /// </summary>
        FingerUp = 0x0A
    }

    /// <summary>
    /// Event type of the sensors
    /// </summary>
    public enum StatusEventType
    {
        /// <summary>
        /// Sensor plugged
        /// </summary>
        SensorPlug = 0x15,
        /// <summary>
        /// Sensor unplugged
        /// </summary>
        SensorUnplug = 0x14
    }

    /// <summary>
    /// Status of the consolidation
    /// </summary>
    public enum ConsolidationStatus
    {
        /// <summary>
        /// Not enough user inputs to start an enrollment or verification process
        /// </summary>
        NotReady = 0x0,
        /// <summary>
        /// Enough user inputs to start an enrollment or verification process
        /// </summary>
        Sufficient = 0x1,
        /// <summary>
        /// Good template for enrollment / verification
        /// </summary>
        Good = 0x2,
        /// <summary>
        /// Very good template for enrollment / verification
        /// </summary>
        VeryGood = 0x3
    }

    /// <summary>
    /// Bitmap compression mode
    /// </summary>
    public enum BMPCompressionMode
    {
        /// <summary>
        /// No compression is applied
        /// </summary>
        None = 0,
        /// <summary>
        /// Run length encoding
        /// </summary>
        RLE = 1
    }

    /// <summary>
    /// TIFF compression modes
    /// </summary>
    public enum TIFFCompressionMode
    {
        /// <summary>
        /// No Compression
        /// </summary>
        None = 1,
        /// <summary>
        /// These are the numeric codes passed to the native side for each TIFF compression; they
        /// are not in sequence, some being large hex values, so keep each value exactly.
        /// </summary>
        LZW = 5,
        PackBits = 0x8005,
        JPEG = 7,
        CCITTRLE = 2,
        CCITTFax3 = 3,
        CCITTFax4 = 4,
        CCITTDeflate = 0x80B2,
        CCITTAdobeDeflate = 8
    }

    /// <summary>
    /// Structure for defining the parameters used in the image conversion
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ImageConversionParameters
    {
        /// <summary>
        /// Compression mode for BMP's
        /// </summary>
        public BMPCompressionMode BMPCompressionMode;

        /// <summary>
        /// Compression mode for TIFF's
        /// </summary>
        public TIFFCompressionMode TIFFCompressionMode;

        /// <summary>
        /// Compression ratio for TIFF's (latter deflate)
        /// </summary>
        public int TIFFDeflateCompression;

        /// <summary>
        /// Quality ratio for JPEG's
        /// </summary>
        public int JPEGQuality;

        /// <summary>
        /// Compression ratio for JPEG2000's
        /// </summary>
        public int JPEG2000Compression;

        /// <summary>
        /// Compression ratio for WSQ's
        /// </summary>
        public int WSQCompressionRate;
    }
}
