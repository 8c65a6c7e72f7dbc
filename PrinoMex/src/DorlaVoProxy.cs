/*
 * Declares the P/Invoke entry points into DorlaVo.dll and the delegate types the library calls
 * back through. Each import returns an int that is compared with the codes in Constants. Results
 * come back through out parameters, often as IntPtr into native memory that the garbage collector
 * does not track. Most calls take no context handle, so settings and work in progress live inside
 * the library between calls. The library is initialized first, then configured and used, and
 * finalized last.
 */
using System;
using System.Runtime.InteropServices;
using PrinoMex.DataTypes;
using PrinoMex.DataTypes.Native;

namespace PrinoMex
{
    #region Event callback delegates

    /// <summary>
    /// The public handler types receive event-args objects, while the internal Gr* delegates below
    /// receive the raw int or pointer that the library passes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void StatusEventHandler(string source, PrinoMex.Events.StatusEventArgs se);

    /// <summary>
    /// GR_PLUG and GR_UNPLUG equal the StatusEventType values, so e can be cast to that enum.
    /// </summary>
    internal delegate void GrStatusEventHandler(string sender, int e);
    internal delegate void GrFingerEventHandler(string source, int e);
    /// <summary>
    /// Frames and images arrive as raw pointers, which the managed side has to read itself.
    /// </summary>
    internal delegate void GrFrameEventHandler(string source, IntPtr image);
    internal delegate void GrImageEventHandler(string source, IntPtr image);

    public delegate void ImageEventHandler(string source, PrinoMex.Events.ImageEventArgs ie);
    public delegate void FingerEventHandler(string source, PrinoMex.Events.FingerEventArgs fe);
    public delegate void FrameEventHandler(string source, PrinoMex.Events.FrameEventArgs fe);

    #endregion

    /// <summary>
    /// Wrapper class for TELLAVEL's DLL calls
    /// </summary>
    static class DorlaVoProxy
    {
        /// <summary>
        /// No CallingConvention or CharSet is given, so the defaults apply: Winapi (StdCall on
        /// 32-bit Windows) and ANSI strings. This also covers string parameters without MarshalAs,
        /// such as info in GrCapSetReaderInfo.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrExtract([In] ref GrImage fingerPrint, [In] TemplateFormat format, [In] TemplateEncoding encoding, out IntPtr tpt);

        /// <summary>
        /// Settings calls like this one take no handle, so the struct, passed by value, changes
        /// behavior for all later calls in the process.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrSetExtractionParameters([In] ExtractionParameters parameters);

        [DllImport("DorlaVo.dll")]
        public static extern int GrConvertTemplate([In] ref GrTemplate tpt, [In] TemplateFormat format, [In] TemplateEncoding encoding, out IntPtr result);

        /// <summary>
        /// Takes the pointer by ref, so the library can update the caller's variable as well as
        /// release the memory.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrFreeImage([In]ref IntPtr image);

        [DllImport("DorlaVo.dll")]
        public static extern int GrFreeTemplate([In]ref IntPtr tpt);

        [DllImport("DorlaVo.dll")]
        public static extern int GrFlushMemory();

        [DllImport("DorlaVo.dll")]
        public static extern int GrInitialize();

        [DllImport("DorlaVo.dll")]
        public static extern int GrFinalize();

        /// <summary>
        /// The library keeps the delegates passed here and to GrCapStartCapture as function
        /// pointers. The caller must hold a reference to each delegate instance until the matching
        /// finalize or stop call, or the garbage collector may collect it and a later callback will
        /// fail.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrCapInitialize([In] GrStatusEventHandler statusEventHandler);

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapFinalize();

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapSetAutomaticCaptureType([In] CaptureType automaticType);

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapGetAutomaticCaptureType([In, MarshalAs(UnmanagedType.LPStr)] string idSensor, out CaptureType automaticType);

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapStartCapture([In, MarshalAs(UnmanagedType.LPStr)] string idSensor, [In] GrFingerEventHandler fingerEventHandler, [In] GrImageEventHandler imageEventHandler, [In] GrFrameEventHandler frameEventHandler);

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapStopCapture([In, MarshalAs(UnmanagedType.LPStr)] string idSensor);

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapCapture([In, MarshalAs(UnmanagedType.LPStr)] string idSensor);

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapGetReaderInfo([In, MarshalAs(UnmanagedType.LPStr)] string idSensor, out IntPtr info);

        [DllImport("DorlaVo.dll")]
        public static extern int GrCapSetReaderInfo([In, MarshalAs(UnmanagedType.LPStr)] string idSensor, [In] string info);

        /// <summary>
        /// DataTypes.Version is written out in full because System.Version, brought in by the using
        /// directive, would make the bare name ambiguous.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrVersion(out DataTypes.Version version);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSetVerifyParameters([In] VerifyParameters parameters);

        [DllImport("DorlaVo.dll")]
        public static extern int GrGetVerifyParameters(out VerifyParameters parameters);

        [DllImport("DorlaVo.dll")]
        public static extern int GrVerify([In] ref GrTemplate query, [In] ref GrTemplate reference, out int score);

        [DllImport("DorlaVo.dll")]
        public static extern int GrStartConsolidation();

        /// <summary>
        /// Takes no handle, so consolidation state stays inside the library from
        /// GrStartConsolidation onward; quality comes back next to the result pointer.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrConsolidate([In] ref GrImage fingerPrint, [In] TemplateFormat format, [In] TemplateEncoding encoding, out IntPtr result, out int quality);

        [DllImport("DorlaVo.dll")]
        public static extern int GrBiometricDisplay([In] ref GrImage image, [In] ref GrTemplate tpt, out IntPtr result);
        
        [DllImport("DorlaVo.dll")]
        public static extern int GrSetBiometricDisplayColors([In] BiometricDisplayColors parameters);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSetLicenseServerHost([In, MarshalAs(UnmanagedType.LPStr)] string host);

        /// <summary>
        /// The caller allocates a buffer of size bytes, passes its address and reads the text back
        /// from it.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrGetLicenseServerHost([In] IntPtr host, [In] int size);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSetLicenseFolder([In, MarshalAs(UnmanagedType.LPStr)] string folder);

        [DllImport("DorlaVo.dll")]
        public static extern int GrGetLicenseFolder([In] IntPtr folder, [In] int size);

        [DllImport("DorlaVo.dll")]
        public static extern int GrInstallLicense([In, MarshalAs(UnmanagedType.LPStr)] string productKey);

        [DllImport("DorlaVo.dll")]
        public static extern int GrConvertImage([In] ref GrImage image, [In] ImageFormat format, out IntPtr converted);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSaveToFile([In]ref GrImage image, [In, MarshalAs(UnmanagedType.LPStr)] string filePath);

        [DllImport("DorlaVo.dll")]
        public static extern int GrLoadFromFile([In, MarshalAs(UnmanagedType.LPStr)] string filePath, out IntPtr image);

        [DllImport("DorlaVo.dll")]
        public static extern int GrGetImageConversionParameters(out ImageConversionParameters parameters);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSetImageConversionParameters([In] ImageConversionParameters parameters);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSegmentTwoFingers([In]ref GrImage image, out IntPtr images);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSegmentFourFingers([In]ref GrImage image, out IntPtr images);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSegmentNFingers([In]ref GrImage image, [In] int nFingers, out IntPtr images);

        /// <summary>
        /// SizeParamIndex = 2 makes the marshaler size the returned array from the third argument,
        /// so if the library sets size to 40, the array has 40 Minutia elements.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrDeserializeTemplate([In]ref GrTemplate tpt, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out Minutia[] minutiae, out int size);

        [DllImport("DorlaVo.dll")]
        public static extern int GrSerializeTemplate([In] ref Minutia[] minutiae, [In] int size, [In] TemplateFormat format, [In] TemplateEncoding encoding, out IntPtr tpt);

        /// <summary>
        /// Has no image argument, so it returns a processed image from state that earlier calls
        /// left in the library.
        /// </summary>
        [DllImport("DorlaVo.dll")]
        public static extern int GrGetProcessedImage([In] ProcessedImageType type, out IntPtr image);

        [DllImport("DorlaVo.dll")]
        public static extern int GrAnalyzeImageContrast([In]ref GrImage image, out int contrast);

        [DllImport("DorlaVo.dll")]
        public static extern int GrAnalyzeImageNFIQ([In]ref GrImage image, out int nfiq);
    }
}
