/*
 * Verifies the most recent fingerprint capture against a stored profile. The constructor
 * subscribes to the framework controller's image callbacks and starts capture. Each callback
 * replaces the cached image and template and forwards the data to OnImage subscribers. Verify
 * loads the profile by id, builds a reference template from its stored bytes and returns the
 * framework's match score, logging the elapsed time. Dispose stops capture and unsubscribes.
 */
using System;
using PrinoMex.DataTypes;
using DotNetSample.Models;
using System.Diagnostics;
using PrinoMex.Exceptions;

namespace DotNetSample.Controllers.Impl
{
    public class VerifyControllerImpl : VerifyController
    {
        private readonly ProfileDAO profileDAO;
        private readonly FrameworkController fwCtrl;
        private readonly LogController logCtrl;
        private OnImage observers;
        /// <summary>
        /// Null until the first callback and overwritten by each later one, so Verify and the Save
        /// methods act on the newest capture.
        /// </summary>
        private FingerprintImage capturedImage;
        private FingerprintTemplate capturedTemplate;

        public VerifyControllerImpl(LogController logCtrl, ProfileDAO profileDAO, FrameworkController fwCtrl)
        {
            this.profileDAO = profileDAO;
            this.fwCtrl = fwCtrl;
            this.logCtrl = logCtrl;
            // Capture starts as soon as the object is built, so callers need not call Start
            // themselves.
            Start();
        }

        public void Dispose()
        {
            Stop();
        }

        public void Start()
        {
            fwCtrl.AddImageHandler(new OnImage(OnImageHandler));
            fwCtrl.StartCapture();
            fwCtrl.DisableConsolidation();
            fwCtrl.DisableDiscardingCaptures();
        }

        public void Stop()
        {
            // A new delegate over the same method and target compares equal to the one passed in
            // Start.
            fwCtrl.RemoveImageHandler(new OnImage(OnImageHandler));
            fwCtrl.DisableConsolidation();
            fwCtrl.DisableDiscardingCaptures();
            fwCtrl.StopCapture();
        }

        private void OnImageHandler(FingerprintImage image, FingerprintTemplate template, FingerprintImage imageTemplate, int nfiq, int contrast)
        {
            capturedTemplate = template;
            capturedImage = image;

            if (observers != null)
            {
                observers(image, template, imageTemplate, nfiq, contrast);
            }
        }

        /// <summary>
        /// Returns -1 for a null or empty id, when nothing has been captured yet, or when no
        /// profile has that id; otherwise it returns the framework's score for the latest capture
        /// against that profile.
        /// </summary>
        public int Verify(String profileId)
        {
            if ((profileId == null) || (profileId.Length == 0))
            {
                return -1;
            }

            if (capturedTemplate == null)
            {
                return -1;
            }

            Profile profile = profileDAO.Load(profileId);
            if (profile == null)
                return -1;

            // The stored bytes are read as ISO with normal encoding, the format and encoding
            // FrameworkControllerImpl extracts every stored template in.
            FingerprintTemplate referenceTemplate = new FingerprintTemplate(
                profile.GetTemplate(), 0, TemplateFormat.ISO, TemplateEncoding.Normal);

            Stopwatch sw = new Stopwatch();
            sw.Start();
            int score = fwCtrl.Verify(capturedTemplate, referenceTemplate);
            sw.Stop();
            logCtrl.Log("Verification performed in " + sw.ElapsedMilliseconds + " ms.");
            return score;
        }

        public event OnImage OnImage
        {
            add
            {
                OnImage snapshot;
                // Lock-free subscribe: the combined delegate is stored only if the field still
                // holds the snapshot it was built from; otherwise the loop rereads and retries.
                do
                {
                    snapshot = observers;
                } while (
                    System.Threading.Interlocked.CompareExchange<OnImage>(
                        ref observers,
                        (OnImage)Delegate.Combine(snapshot, value),
                        snapshot) != snapshot);
            }
            remove
            {
                OnImage snapshot;
                do
                {
                    snapshot = observers;
                } while (
                    System.Threading.Interlocked.CompareExchange<OnImage>(
                        ref observers,
                        (OnImage)Delegate.Remove(snapshot, value),
                        snapshot) != snapshot);
            }
        }

        /// <summary>
        /// Returns false when nothing has been captured or saving throws DorlaVoException; other
        /// exceptions reach the caller.
        /// </summary>
        public bool SaveImage(string fileName)
        {
            if (capturedImage == null)
            {
                return false;
            }

            try
            {
                fwCtrl.Save(capturedImage, fileName);
                return true;
            }
            catch (DorlaVoException)
            {
                return false;
            }
        }

        public bool SaveTemplate(string fileName)
        {
            if (capturedTemplate == null)
            {
                return false;
            }

            try
            {
                fwCtrl.Save(capturedTemplate, fileName);
                return true;
            }
            catch (DorlaVoException)
            {
                return false;
            }
        }
    }
}
