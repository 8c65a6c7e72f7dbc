using PrinoMex.DataTypes;
using PrinoMex.DataTypes.Native;
using PrinoMex.Events;
using PrinoMex.Exceptions;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Version = PrinoMex.DataTypes.Version;

namespace PrinoMex
{
    /// <summary>
    /// Service class of the fingerprint library
    /// </summary>
    public class DorlaVo
    {
        /// <summary>
        /// True if the library was initialized
        /// </summary>
        static bool _initialized = false;

        /// <summary>
        /// Status event - calls the native handler
        /// </summary>
        private static event GrStatusEventHandler _onStatusHandler;

        /// <summary>
        /// Finger event - calls the native handler
        /// </summary>
        private static event GrFingerEventHandler _onFingerHandler;

        /// <summary>
        /// Image event - calls the native handler
        /// </summary>
        private static event GrImageEventHandler _onImageHandler;

        /// <summary>
        /// Frame event - calls the native handler
        /// </summary>
        private static event GrFrameEventHandler _onFrameHandler;

        /// <summary>
        /// Strong reference for _onStatusHandler
        /// </summary>
        private static GCHandle _statusGCH;

        /// <summary>
        /// Strong reference for _onFingerHandler
        /// </summary>
        private static GCHandle _fingerGCH;

        /// <summary>
        /// Strong reference for _onImageHandler
        /// </summary>
        private static GCHandle _imageGCH;

        /// <summary>
        /// Strong reference for _onFrameHandler
        /// </summary>
        private static GCHandle _frameGCH;

        /// <summary>
        /// Singleton instance of DorlaVo.Net
        /// </summary>
        private static DorlaVo _instance;

        /// <summary>
        /// Returns the singleton instance of DorlaVo.Net
        /// </summary>
        public static DorlaVo Instance
        {
            get
            {
                // Created lazily on first access. Every later access returns the same instance, so
                // the event subscriptions and the native callbacks all go through one object.
                if (_instance == null)
                {
                    _instance = new DorlaVo();
                }

                return _instance;
            }
            private set { _instance = value; }
        }

        /// <summary>
        /// Instantiate a new DorlaVo
        /// </summary>
        protected DorlaVo()
        {


            // Byte capacity of the unmanaged buffer that GetLicenseServerHost and GetLicenseFolder
            // allocate. The same value is passed to the library as the buffer size. Raise it
            // before calling them if longer paths or host names are expected.
            MaxStringSize = 256;

            // Each handler delegate is stored in a static field and also held by a GCHandle. The
            // library keeps only a native function pointer to the delegate, which the garbage
            // collector cannot see. Without these references the delegate could be collected while
            // a reader is still raising callbacks.
            _onStatusHandler = new GrStatusEventHandler(OnStatusHandler);
            _statusGCH = GCHandle.Alloc(_onStatusHandler);

            _onFingerHandler = new GrFingerEventHandler(OnFingerHandler);
            _fingerGCH = GCHandle.Alloc(_onFingerHandler);

            _onFrameHandler = new GrFrameEventHandler(OnFrameHandler);
            _frameGCH = GCHandle.Alloc(_onFrameHandler);

            _onImageHandler = new GrImageEventHandler(OnImageHandler);
            _imageGCH = GCHandle.Alloc(_onImageHandler);
        }

        /// <summary>
        /// Destroy the current DorlaVo
        /// </summary>
        ~DorlaVo()
        {
            #region Finalize
            // GrFinalize is called only if Initialize succeeded. A failed or missing Initialize
            // leaves the flag false, so shutdown does not finalize a library that was never
            // started.
            if (_initialized)
            {
                Finalizer();
            }
            #endregion

            #region Handle release
            // The handles are released only after the library has been finalized. Until then the
            // delegates stay reachable while the native side may still call them.
            _statusGCH.Free();
            _fingerGCH.Free();
            _imageGCH.Free();
            _frameGCH.Free();
            #endregion
        }

        #region Library event handling
        /// <summary>
        /// On status event
        /// </summary>
        public event StatusEventHandler OnStatus;

        /// <summary>
        /// On finger event
        /// </summary>
        public event FingerEventHandler OnFinger;

        /// <summary>
        /// On image event
        /// </summary>
        public event ImageEventHandler OnImage;

        /// <summary>
        /// On frame event
        /// </summary>
        public event FrameEventHandler OnFrame;

        /// <summary>
        /// Call the OnStatus event
        /// </summary>
        /// <param name="sender">Device id</param>
        /// <param name="e">Status of the device</param>
        private void OnStatusHandler(string sender, int e)
        {
            StatusEventType eventType;
            // Only GR_PLUG is reported as SensorPlug. Every other code, including ones not
            // listed here, is reported as SensorUnplug.
            if (e == Constants.GR_PLUG)
                eventType = StatusEventType.SensorPlug;
            else
                eventType = StatusEventType.SensorUnplug;

            if (OnStatus != null)
                OnStatus(sender, new StatusEventArgs(sender, eventType));
        }

        /// <summary>
        /// Call the OnFinger event
        /// </summary>
        /// <param name="sender">Device id</param>
        /// <param name="e">Event type</param>
        private void OnFingerHandler(string sender, int e)
        {
            FingerEventType eventType;
            // Only GR_FINGER_UP is reported as FingerUp. Any other code is reported as FingerDown.
            if (e == Constants.GR_FINGER_UP) // Removed finger
                eventType = FingerEventType.FingerUp;
            else
                eventType = FingerEventType.FingerDown;

            if (OnFinger != null)
                OnFinger(sender, new FingerEventArgs(sender, eventType));
        }

        /// <summary>
        /// Call the OnImage event
        /// </summary>
        /// <param name="sender">Device id</param>
        /// <param name="nImagePtr">Image buffer</param>
        private void OnImageHandler(string sender, IntPtr nImagePtr)
        {   
            // The native image is copied and freed before the subscriber check. The buffer is
            // therefore released even when nobody listens to OnImage.
            FingerprintImage image = ConvertAndFreeImage(nImagePtr);
            if (OnImage != null)
                OnImage(sender, new ImageEventArgs(sender, image));
        }

        /// <summary>
        /// Call the OnFrame event
        /// </summary>
        /// <param name="sender">Device id</param>
        /// <param name="nFramePtr">Frame buffer</param>
        private void OnFrameHandler(string sender, IntPtr nFramePtr)
        {
            // Converted and freed before the subscriber check, as in OnImageHandler, so frames are
            // released even with no OnFrame listener.
            FingerprintImage frame = ConvertAndFreeImage(nFramePtr);
            if (OnFrame != null)
                OnFrame(sender, new FrameEventArgs(sender, frame));
        }
        #endregion

        #region Misc Api Methods
        /// <summary>
        /// Converts and releases memory for the FingerprintImage
        /// </summary>
        /// <param name="nImagePtr">Pointer to the image</param>
        /// <returns></returns>
        private FingerprintImage ConvertAndFreeImage(IntPtr nImagePtr)
        {
            // The struct is copied out of native memory first, and then its pixel buffer is copied
            // into a managed array. The returned image owns its bytes and stays valid after
            // FreeImage releases the native structure.
            var gImage = (GrImage)Marshal.PtrToStructure(nImagePtr, typeof(GrImage));
            byte[] buffer = new byte[gImage.Length];
            Marshal.Copy(gImage.Buffer, buffer, 0, gImage.Length);
            FingerprintImage image = new FingerprintImage(buffer,
                gImage.Width,
                gImage.Height,
                gImage.Resolution,
                gImage.Format,
                gImage.Quality);
            // Must come after the copy above: freeing first would leave Marshal.Copy reading
            // released memory.
            FreeImage(nImagePtr);
            return image;
        }

        /// <summary>
        /// Converts and release memory for the FingerprintTemplate
        /// </summary>
        /// <param name="nTemplatePtr">Pointer to the template</param>
        /// <returns></returns>
        private FingerprintTemplate ConvertAndFreeTemplate(IntPtr nTemplatePtr)
        {
            // Same pattern as ConvertAndFreeImage. The template bytes are copied into a managed
            // array before the native template is released.
            var gTemplate = (GrTemplate)Marshal.PtrToStructure(nTemplatePtr, typeof(GrTemplate));
            byte[] buffer = new byte[gTemplate.Size];
            Marshal.Copy(gTemplate.Buffer, buffer, 0, gTemplate.Size);
            FingerprintTemplate template = new FingerprintTemplate(buffer,
                gTemplate.Quality,
                gTemplate.Format,
                gTemplate.Encoding);
            // Must follow the copy, because the native buffer is invalid once it is freed.
            FreeTemplate(nTemplatePtr);
            return template;
        }

        /// <summary>
        /// Converts and allocates memory for an GrImage from FingerprintImage
        /// </summary>
        /// <param name="image">The image to convert</param>
        /// <returns></returns>
        private GrImage ConvertAndPin(FingerprintImage image)
        {
            // Nothing is pinned here. The bytes are copied into a new HGlobal block, and the
            // caller owns img.Buffer and must release it with Marshal.FreeHGlobal, usually in a
            // finally block. A null image or image buffer throws before anything is allocated.
            GrImage img = new GrImage();

            // Length is the managed array length in bytes. For example, a 100-byte buffer gives
            // Length 100 whatever Width and Height say.
            img.Buffer = Marshal.AllocHGlobal(image.Buffer.Length);
            Marshal.Copy(image.Buffer, 0, img.Buffer, image.Buffer.Length);
            img.Length = image.Buffer.Length;
            img.Width = image.Width;
            img.Height = image.Height;
            img.Resolution = image.Resolution;
            img.Format = image.Format;

            return img;
        }

        /// <summary>
        /// Converts and allocates memory for a GrTemplate from FingerprintTemplate
        /// </summary>
        /// <param name="template">The template to convert</param>
        /// <returns></returns>
        private GrTemplate ConvertAndPin(FingerprintTemplate template)
        {
            // Same ownership rule as the image overload: the caller must FreeHGlobal tpt.Buffer
            // after the native call.
            GrTemplate tpt = new GrTemplate();

            tpt.Buffer = Marshal.AllocHGlobal(template.Buffer.Length);
            Marshal.Copy(template.Buffer, 0, tpt.Buffer, template.Buffer.Length);
            tpt.Size = template.Buffer.Length;
            tpt.Quality = template.Quality;
            tpt.Format = template.Format;
            tpt.Encoding = template.Encoding;

            return tpt;
        }

        /// <summary>
        /// Releases memory for the specified image with GrFreeImage
        /// </summary>
        /// <param name="image">Native memory pointer</param>
        private void FreeImage(IntPtr image)
        {
            // The pointer is passed by reference to a local copy, so any change the library makes
            // to it does not reach the caller's variable.
            DorlaVoException.CheckError(DorlaVoProxy.GrFreeImage(ref image));
        }

        /// <summary>
        /// Releases memory for the specified template with GrFreeTemplate
        /// </summary>
        /// <param name="tpt">Native memory pointer</param>
        private void FreeTemplate(IntPtr tpt)
        {
            DorlaVoException.CheckError(DorlaVoProxy.GrFreeTemplate(ref tpt));
        }

        /// <summary>
        /// Release all the memory cached by the API into a pool so that it can be reused in the future, without freeing any returned structures, wherever such call are returning values.
        /// </summary>
        private void FlushMemory()
        {
            DorlaVoException.CheckError(DorlaVoProxy.GrFlushMemory());
        }
        #endregion

        public int MaxStringSize { get; set; }

        #region Core API
        /// <summary>
        /// Extracts and serializes the minutiae points from the given image to the given format and encoding
        /// </summary>
        /// <param name="image">Image to extract the minutiae</param>
        /// <param name="format">Template format</param>
        /// <param name="encoding">Template encoding</param>
        /// <returns>Serialized minutiae</returns>
        public FingerprintTemplate Extract(
            FingerprintImage image,
            TemplateFormat format,
            TemplateEncoding encoding)
        {
            FingerprintTemplate extracted;
            // Starts as zero. If GrExtract fails, CheckError throws before the template pointer is
            // read.
            IntPtr template = IntPtr.Zero;

            GrImage img = ConvertAndPin(image);
            
            try
            {
                DorlaVoException.CheckError(
                    DorlaVoProxy.GrExtract(
                        ref img,
                        format,
                        encoding,
                        out template));

                // Conversion sits inside the try, so the input image buffer is freed even if the
                // template copy or GrFreeTemplate throws.
                extracted = ConvertAndFreeTemplate(template);
 	        }
            finally
            {
               // Frees only the HGlobal copy made by ConvertAndPin. The extracted template is a
               // separate native allocation, released by ConvertAndFreeTemplate.
               Marshal.FreeHGlobal(img.Buffer);
            }

            return extracted;
        }

        /// <summary>
        /// Set extraction parameters
        /// </summary>
        /// <param name="parameters">Extraction parameters</param>
        public void SetExtractionParameters([In] ExtractionParameters parameters)
        {
            DorlaVoException.CheckError(
                    DorlaVoProxy.GrSetExtractionParameters(parameters));
        }

        /// <summary>
        /// Convert the template native encoding.
        /// </summary>
        /// <param name="template">Template to convert</param>
        /// <param name="format">Template format</param>
        /// <param name="encoding">Template encoding</param>
        /// <returns>Converted template</returns>
        public FingerprintTemplate ConvertTemplate(
            [In] FingerprintTemplate template,
            [In] TemplateFormat format,
            [In] TemplateEncoding encoding)
        {
            IntPtr handle;

            // The input template is copied to unmanaged memory for the call and released in the
            // finally block. The output handle is a separate native template.
            GrTemplate tpt = ConvertAndPin(template);
            try
            {

                DorlaVoException.CheckError(
                    DorlaVoProxy.GrConvertTemplate(
                        ref tpt,
                        format,
                        encoding,
                        out handle));
            }
            finally
            {
                Marshal.FreeHGlobal(tpt.Buffer);
            }

            // Runs after the input buffer is freed. This is only reached when the call succeeded,
            // so the handle has been set.
            return ConvertAndFreeTemplate(handle);
        }

        /// <summary>
        /// Initialize the singleton API.
        /// </summary>
        public void Initialize()
        {
            // The flag is set only after the native call succeeds. A failing GrInitialize throws
            // and leaves it false.
            DorlaVoException.CheckError(DorlaVoProxy.GrInitialize());
            _initialized = true;
        }

        /// <summary>
        /// Finalize the singleton API.
        /// </summary>
        public void Finalizer()
        {
            // The flag is cleared only when GrFinalize succeeds. If it throws, the flag stays true
            // and the destructor will try again.
            DorlaVoException.CheckError(DorlaVoProxy.GrFinalize());
            _initialized = false;
        } 
        #endregion

        #region Capture API
        /// <summary>
        /// Initialize Capture API. Should be called before all capture operation.
        /// </summary>
        public void CapInitialize()
        {
            // The status delegate passed here is kept alive by _statusGCH for the lifetime of this
            // object.
            DorlaVoException.CheckError(DorlaVoProxy.GrCapInitialize(_onStatusHandler));
        }

        /// <summary>
        /// Finalize capture engine, it should be the last capture method called.
        /// </summary>
        public void CapFinalizer()
        {
            DorlaVoException.CheckError(DorlaVoProxy.GrCapFinalize());
        }

        /// <summary>
        /// Sets the automatic capture type.
        /// </summary>
        /// <param name="automaticType">Automatic capture type</param>
        public void CapSetAutomaticCaptureType([In] CaptureType automaticType)
        {
            DorlaVoException.CheckError(
                DorlaVoProxy.GrCapSetAutomaticCaptureType(automaticType));
        }

        /// <summary>
        /// Gets the automatic capture type.
        /// </summary>
        /// <param name="idSensor">Device identifier.</param>
        /// <returns>Automatic capture type.</returns>
        public CaptureType CapGetAutomaticCaptureType([In] string idSensor)
        {
            CaptureType automaticType;

            DorlaVoException.CheckError(
                DorlaVoProxy.GrCapGetAutomaticCaptureType(idSensor, out automaticType));

            return automaticType;
        }

        /// <summary>
        /// Starts a capture process. 
        /// This method must be called before Capture/CaptureChallenge/CaptureRegistration
        /// </summary>
        /// <param name="idSensor">Device identifier.</param>
        public void CapStartCapture([In] string idSensor)
        {
            // All three delegates handed to the library here are held by GCHandles, so the library
            // can keep calling them until capture stops.
            DorlaVoException.CheckError(DorlaVoProxy.GrCapStartCapture(
                idSensor, _onFingerHandler, _onImageHandler, _onFrameHandler));
        }

        /// <summary>
        /// Stops an ongoing capture.
        /// </summary>
        /// <param name="idSensor">Device identifier</param>
        public void CapStopCapture([In] string idSensor)
        {
            DorlaVoException.CheckError(DorlaVoProxy.GrCapStopCapture(idSensor));
        }

        /// <summary>
        /// Start a live capture process of the configured type. 
        /// Must be called after StartCaptureOperation
        /// </summary>
        /// <param name="idSensor">Device identifier.</param>
        public void CapCapture([In] string idSensor)
        {
            DorlaVoException.CheckError(
                DorlaVoProxy.GrCapCapture(idSensor));
        }

        /// <summary>
        /// Sets reader information as key-value pairs on reader.
        /// </summary>
        /// <param name="idSensor">Device identifier.</param>
        /// <param name="info">A dictionary of reader information.</param>
        public void CapSetReaderInfo([In] string idSensor, [In] Dictionary<string, string> info)
        {
            // Builds "key=value" pairs joined by '&'. For example, {a:1, b:2} gives "a=1&b=2" in
            // the dictionary's enumeration order. An empty dictionary sends an empty string, and a
            // null dictionary throws before any native call.
            string settings = "";

            foreach (KeyValuePair<string, string> kvp in info)
            {
                // The separator goes only between pairs, so there is no leading or trailing '&'.
                if (settings.Length > 0)
                    settings += "&";

                // Keys and values are inserted as they are, with no escaping of '=' or '&'.
                settings += kvp.Key + "=" + kvp.Value;
            }

            DorlaVoException.CheckError(DorlaVoProxy.GrCapSetReaderInfo(idSensor, settings));
        } 
        #endregion

        #region Licensing API
        /// <summary>
        /// Returns the version of all installed components (UmfCapture, UmfSecurity and the used device).
        /// </summary>
        /// <returns>the version of all installed components.</returns>
        public Version Version()
        {
            Version version;

            DorlaVoException.CheckError(DorlaVoProxy.GrVersion(out version));

            return version;
        }
        #endregion

        #region Match API
        /// <summary>
        /// Sets the verification parameters.
        /// </summary>
        /// <param name="parameters">Verification parameters settings.</param>
        public void SetVerifyParameters([In] VerifyParameters parameters)
        {
            DorlaVoException.CheckError(DorlaVoProxy.GrSetVerifyParameters(parameters));
        }

        /// <summary>
        /// Gets the verification parameters.
        /// </summary>
        /// <returns>Verification parameters settings.</returns>
        public VerifyParameters GetVerifyParameters()
        {
            VerifyParameters settings;

            DorlaVoException.CheckError(DorlaVoProxy.GrGetVerifyParameters(out settings));

            return settings;
        }

        /// <summary>
        /// Verifies the query template against the reference template
        /// </summary>
        /// <param name="query">The template against the match must be performed.</param>
        /// <param name="reference">The reference template that will be matched.</param>
        /// <returns>Does the templates match.</returns>
        public VerificationResult Verify([In] FingerprintTemplate query, FingerprintTemplate reference)
        {
            int score;
            int result;

            // Both templates are copied to separate HGlobal blocks. The finally block releases
            // both, whether or not the second copy or the call succeeds.
            GrTemplate queryTpt = ConvertAndPin(query);
            GrTemplate referenceTpt = new GrTemplate();
            
            try
            {
                referenceTpt = ConvertAndPin(reference);
                // CheckError passes the native status back. Only GR_MATCH is treated as a
                // match, and any other non-error value is a mismatch. The score is returned in
                // both cases.
                result = DorlaVoException.CheckError(
                    DorlaVoProxy.GrVerify(ref queryTpt, ref referenceTpt, out score));
 	        }
            finally
            {
                Marshal.FreeHGlobal(queryTpt.Buffer);
                Marshal.FreeHGlobal(referenceTpt.Buffer);
            }

            // The match flag and the raw score are kept together, so callers can apply their own
            // threshold to the score.
            return new VerificationResult(result == Constants.GR_MATCH, score);
        }
        #endregion

        #region Consolidation API
        /// <summary>
        /// Starts the consolidation of templates and finalizes any previously existing one.
        /// </summary>
        public void StartConsolidation()
        {
            DorlaVoException.CheckError(DorlaVoProxy.GrStartConsolidation());
        }

        /// <summary>
        /// Consolidates the given image including the consolidated image on the accumulated score calculation.
        /// </summary>
        /// <param name="image">Image to consolidate</param>
        /// <param name="format">Template format</param>
        /// <param name="encoding">Template encoding</param>
        /// <returns></returns>
        public ConsolidationResult Consolidate(
            [In] FingerprintImage image,
            [In] TemplateFormat format,
            [In] TemplateEncoding encoding)
        {
            int quality, status;
            IntPtr template;
            // The image copy is released in the finally block. The consolidated template is then
            // converted from its own native handle after the input buffer is gone.
            GrImage img = ConvertAndPin(image);
            try {
                // The non-error native status is cast directly to ConsolidationStatus, so its
                // numeric values must follow the library's return codes.
                status = DorlaVoException.CheckError(
                    DorlaVoProxy.GrConsolidate(ref img, format, encoding, out template, out quality));
            }
            finally{
                Marshal.FreeHGlobal(img.Buffer);
            }
            
            // A template is built on every successful call, along with the count and the status.
            return new ConsolidationResult(ConvertAndFreeTemplate(template), quality, (ConsolidationStatus)status);
        }
        #endregion

        #region Misc API
        /// <summary>
        /// Creates a representation of a given template, into the given image.
        /// </summary>
        /// <param name="image">The image to represent the template.</param>
        /// <param name="template">The template to be represented.</param>
        /// <returns>The image the given template represented.</returns>
        public FingerprintImage BiometricDisplay(
            [In] FingerprintImage image,
            [In] FingerprintTemplate template)
        {
            IntPtr outputImage;

            // Both inputs are copied to unmanaged memory. The second copy is made inside the try,
            // so the first is released even if it throws.
            GrImage inputImage = ConvertAndPin(image);
            GrTemplate tpt = new GrTemplate();

            try
            {
                tpt = ConvertAndPin(template);
                DorlaVoException.CheckError(
                    DorlaVoProxy.GrBiometricDisplay(
                        ref inputImage,
                        ref tpt,
                        out outputImage));
            }
            finally
            {
                Marshal.FreeHGlobal(inputImage.Buffer);
                Marshal.FreeHGlobal(tpt.Buffer);
            }

            // The output image is a separate native allocation, copied and freed here after the
            // input buffers are already released.
            return ConvertAndFreeImage(outputImage);
        }

        /// <summary>
        /// Sets the biometric display colors.
        /// </summary>
        /// <param name="parameters">The colors to apply</param>
        public void SetBiometricDisplayColors([In] BiometricDisplayColors parameters)
        {
            DorlaVoException.CheckError(
                DorlaVoProxy.GrSetBiometricDisplayColors(parameters));
        }

        /// <summary>
        /// Sets the license server host name.
        /// </summary>
        /// <param name="host">The host name of the license server used in NetSec.</param>
        public void SetLicenseServerHost([In] string host)
        {
            DorlaVoException.CheckError(
                DorlaVoProxy.GrSetLicenseServerHost(host));
        }

        /// <summary>
        /// Gets the license server host name that is being used by UmsSecurity.
        /// </summary>
        /// <returns>The host name that is being used by UmsSecurity.</returns>
        public string GetLicenseServerHost()
        {
            string hostName;
            // The library writes an ANSI string into this buffer of MaxStringSize bytes, and the
            // same size is passed as its capacity.
            IntPtr buffer = Marshal.AllocHGlobal(MaxStringSize);
            try
            {
                DorlaVoException.CheckError(
                    DorlaVoProxy.GrGetLicenseServerHost(buffer, MaxStringSize));

                // Reads up to the first zero byte, so the result depends on the library
                // terminating the string inside the buffer.
                hostName = Marshal.PtrToStringAnsi(buffer);
            }
            finally
            {
                // Released on every path. The returned string is a managed copy, so freeing the
                // buffer does not affect it.
                Marshal.FreeHGlobal(buffer);
            }

            return hostName;
        }

        /// <summary>
        /// Sets the license folder path where license files are stored.
        /// </summary>
        /// <param name="licenseFolder">The license folder to set.</param>
        public void SetLicenseFolder([In] string licenseFolder)
        {
            DorlaVoException.CheckError(
                DorlaVoProxy.GrSetLicenseFolder(licenseFolder));
        }

        /// <summary>
        /// Gets the license folder path that is being used by UmsSecurity.
        /// </summary>
        /// <returns>The license folder being used by UmsSecurity.</returns>
        public string GetLicenseFolder()
        {
            string licenseFolder;
            // Same buffer contract as GetLicenseServerHost: MaxStringSize bytes, an ANSI string,
            // and a managed copy returned.
            IntPtr buffer = Marshal.AllocHGlobal(MaxStringSize);
            try
            {
                DorlaVoException.CheckError(
                    DorlaVoProxy.GrGetLicenseFolder(buffer, MaxStringSize));

                licenseFolder = Marshal.PtrToStringAnsi(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return licenseFolder;
        }

        /// <summary>
        /// Checks if license file is valid and installs it accordingly.
        /// </summary>
        /// <param name="productKey">The product key of the license file.</param>
        public void InstallLicense([In] string productKey)
        {
            DorlaVoException.CheckError(
                DorlaVoProxy.GrInstallLicense(productKey));
        }
        #endregion

        #region Debug API
        /// <summary>
        /// Converts an image from and to all image formats allowed.
        /// </summary>
        /// <param name="image">Image to be converted.</param>
        /// <param name="format">Resultant image format.</param>
        /// <returns>Converted image.</returns>
        public FingerprintImage ConvertImage([In] FingerprintImage image, [In] ImageFormat format)
        {
            IntPtr outputImage;

            // The input copy is released in the finally block. The converted image comes back as
            // its own native allocation.
            GrImage img = ConvertAndPin(image);
            
            try
            {
                DorlaVoException.CheckError(
                    DorlaVoProxy.GrConvertImage(ref img, format, out outputImage));
            }
            finally
            {
                Marshal.FreeHGlobal(img.Buffer);
            }

            // Only reached on success, so outputImage has been set by the call.
            return ConvertAndFreeImage(outputImage);
        }

        /// <summary>
        /// Saves an image loaded in memory (GrImage) to an output file.
        /// </summary>
        /// <param name="image">Image loaded on memory</param>
        /// <param name="filePath">Path to output file</param>
        public void SaveToFile([In] FingerprintImage image, [In] string filePath)
        {
            // The library reads the image from the unmanaged copy, and the copy is freed whether
            // or not the save succeeds.
            GrImage img = ConvertAndPin(image);

            try
            {
                DorlaVoException.CheckError(DorlaVoProxy.GrSaveToFile(ref img, filePath));
            }
            finally
            {
                Marshal.FreeHGlobal(img.Buffer);
            }
        }

        /// <summary>
        /// Load an image from an input file to memory (GrImage).
        /// </summary>
        /// <param name="filePath">Path to input file</param>
        public FingerprintImage LoadFromFile([In] string filePath)
        {
            IntPtr image;

            // The loaded image is native memory owned by the library until ConvertAndFreeImage
            // copies and releases it.
            DorlaVoException.CheckError(DorlaVoProxy.GrLoadFromFile(filePath, out image));

            return ConvertAndFreeImage(image);
        }

        /// <summary>
        /// Deserialize a template and get the internal minutiae structure.
        /// </summary>
        /// <param name="template">The template to deserialize.</param>
        public Minutia[] DeserializeTemplate([In] FingerprintTemplate template)
        {
            Minutia[] minutiae;
            int size;

            // The template copy is freed after the call. The minutiae array is marshalled back by
            // the interop layer and does not depend on that buffer.
            GrTemplate tpt = ConvertAndPin(template);
            try
            {
                DorlaVoException.CheckError(DorlaVoProxy.GrDeserializeTemplate(ref tpt,
                    out minutiae, out size));
            }
            finally
            {
                Marshal.FreeHGlobal(tpt.Buffer);
            }

            return minutiae;
        }

        /// <summary>
        /// Serializes the given minutiae into the given format/encoding.
        /// </summary>
        /// <param name="minutiae">Minutiae to serialize</param>
        /// <param name="size">Minutiae size</param>
        /// <param name="format">Template format</param>
        /// <param name="encoding">Template encoding</param>
        /// <returns>Serialized minutiae</returns>
        public FingerprintTemplate SerializeTemplate(
            [In] Minutia[] minutiae,
            [In] int size,
            [In] TemplateFormat format,
            [In] TemplateEncoding encoding)
        {
            IntPtr template;

            // The minutiae array and size are passed through unchanged. The result is a native
            // template that is copied to managed memory and freed.
            DorlaVoException.CheckError(DorlaVoProxy.GrSerializeTemplate(ref minutiae, size, 
                format, encoding, out template));

            return ConvertAndFreeTemplate(template);    
        }

        /// <summary>
        /// Gets the processed image accordingly with the passed in type, 
        /// after a fingerprint image has been processed internally to find the minutiae.
        /// </summary>
        /// <param name="type">Type</param>
        /// <returns>Processed image</returns>
        public FingerprintImage GetProcessedImage([In] ProcessedImageType type)
        {
            IntPtr processedImage;

            // Returns an image owned by the library, so it is copied and freed like every other
            // image result.
            DorlaVoException.CheckError(
                DorlaVoProxy.GrGetProcessedImage(type, out processedImage));

            return ConvertAndFreeImage(processedImage);
        }

        /// <summary>
        /// Calculates the image quality in a range from 1 (Excellent) 
        /// to 5 (Reject) according to the NIST standard in NFIQ.
        /// </summary>
        /// <param name="image">Image to analyze</param>
        /// <returns>NFIQ quality</returns>
        public int nfiq([In] FingerprintImage image)
        {
            int nfiq = 0;

            // Same ownership rule as the other image calls: the unmanaged copy is freed in the
            // finally block. The score is returned only if the call did not throw.
            GrImage img = ConvertAndPin(image);

            try
            {
                DorlaVoException.CheckError(
                    DorlaVoProxy.GrAnalyzeImageNFIQ(ref img, out nfiq));
            }
            finally
            {
                Marshal.FreeHGlobal(img.Buffer);
            }

            return nfiq;
        }

        /// <summary>
        /// Calculates the contrast of a fingerprint image.
        /// </summary>
        /// <param name="image">Image to analyze</param>
        /// <returns>Contrast</returns>
        public int contrast([In] FingerprintImage image)
        {
            int contrast = 0;

            // The unmanaged copy of the image is freed whether or not the analysis succeeds.
            GrImage img = ConvertAndPin(image);

            try
            {
                DorlaVoException.CheckError(
                    DorlaVoProxy.GrAnalyzeImageContrast(ref img, out contrast));
            }
            finally
            {
                Marshal.FreeHGlobal(img.Buffer);
            }

            return contrast;
        }
        #endregion
    }
}
