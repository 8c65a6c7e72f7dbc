/*
 * Collects fingerprint captures from a framework controller and turns them into a stored profile.
 * The constructor calls Start, which subscribes OnImageHandler and starts capturing with
 * consolidation on and discarding off. Each delivered image is appended to the capture list, its
 * template is kept as the consolidated one, and it is forwarded to OnImage observers; once three
 * are held, discarding is switched on. Enroll then stores the last capture's image with that
 * template and resets the framework state, while Dispose calls Stop to unsubscribe and stop
 * capturing.
 */
using System;
using System.Collections.Generic;
using PrinoMex.DataTypes;
using PrinoMex.Exceptions;
using DotNetSample.Models;

namespace DotNetSample.Controllers.Impl
{
    internal class EnrollControllerImpl : EnrollController, CaptureCapableController, IDisposable
    {
        #region Constants

        private const int CAPTURES = 3;

        #endregion

        #region Fields

        private readonly IList<CaptureData> captures = new List<CaptureData>(CAPTURES);

        private readonly ProfileDAO profileDAO;

        private readonly FrameworkController fwCtrl;

        private readonly LogController logCtrl;
        private OnImage observers;
        /// <summary>
        /// Overwritten by every capture, so it holds the template delivered with the latest image;
        /// null until the first image and after a successful Enroll.
        /// </summary>
        private FingerprintTemplate consolidatedTemplate;

        #endregion

        #region Constructor and Destructor

        public EnrollControllerImpl(LogController logCtrl, ProfileDAO profileDAO, FrameworkController fwCtrl)
        {
            this.profileDAO = profileDAO;
            this.fwCtrl = fwCtrl;
            this.logCtrl = logCtrl;
            Start();
        }

        #endregion

        #region Public methods

        public bool Enroll(string id)
        {
            if (id == null) {
                throw new ArgumentNullException();
            }
            // Example: with two captures this throws; after the third image, captures[2] supplies
            // the image below.
            if (captures.Count < RequiredCaptureCount) {
                throw new InvalidOperationException();
            }

            CaptureData lastCapture = captures[captures.Count - 1];
            Profile profile = new Profile();
            profile.SetId(id);
            profile.SetImage(lastCapture.Image.Buffer);
            profile.SetTemplate(this.consolidatedTemplate.Buffer);

            // On a failed store the captures and template are left as they are, so Enroll can be
            // called again.
            if (!this.profileDAO.Store(profile)) {
                return false;
            }
            this.consolidatedTemplate = null;

            this.captures.Clear();
            // With discarding off, turning consolidation off and back on returns the framework to
            // the state Start sets for the next enrollment.
            this.fwCtrl.DisableDiscardingCaptures();
            this.fwCtrl.DisableConsolidation();
            this.fwCtrl.EnableConsolidation();
            return true;
        }

        public void Dispose()
        {
            this.Stop();
        }
        #endregion

        #region Ctrl methods

        public int RequiredCaptureCount {
            get {
                return CAPTURES;
            }
        }

        public int CurrentCapture {
            get {
                return this.captures.Count;
            }
        }

        public void Start()
        {
            this.fwCtrl.AddImageHandler(this.OnImageHandler);
            this.fwCtrl.StartCapture();
            this.fwCtrl.EnableConsolidation();
            this.fwCtrl.DisableDiscardingCaptures();
        }

        public void Stop()
        {
            this.fwCtrl.RemoveImageHandler(this.OnImageHandler);
            this.fwCtrl.DisableConsolidation();
            this.fwCtrl.DisableDiscardingCaptures();
            this.fwCtrl.StopCapture();
            this.captures.Clear();
        }

        private void OnImageHandler(FingerprintImage image, FingerprintTemplate template, FingerprintImage imageTemplate, int nfiq, int contrast)
        {
            this.consolidatedTemplate = template;
            this.captures.Add(new CaptureData(image, template, imageTemplate, nfiq, contrast));
            // Example: the third image makes CurrentCapture 3, equal to RequiredCaptureCount, so
            // discarding is enabled.
            if (CurrentCapture >= this.RequiredCaptureCount) {
                this.fwCtrl.EnableDiscardingCaptures();
            }
            // observers is null while no handler is attached, since Delegate.Remove returns null
            // once the last one is removed.
            if (observers != null) {
                observers(image, template, imageTemplate, nfiq, contrast);
            }
        }

        public event OnImage OnImage
        {
            add { observers = (OnImage)Delegate.Combine(observers, value); }
            remove { observers = (OnImage)Delegate.Remove(observers, value); }
        }
        #endregion
        #region Save methods
        /// <summary>
        /// Returns false when nothing has been captured. Only DorlaVoException becomes
        /// false, and other exceptions propagate.
        /// </summary>
        public bool SaveImage(string fileName)
        {
            if (CurrentCapture == 0) {
                return false;
            }
            try {
                fwCtrl.Save(this.captures[CurrentCapture - 1].Image, fileName);
                return true;
            }
            catch (DorlaVoException) {
                return false;
            }
        }

        /// <summary>
        /// Same rules as SaveImage, but writes the latest capture's template.
        /// </summary>
        public bool SaveTemplate(string fileName)
        {
            if (CurrentCapture == 0) {
                return false;
            }
            try {
                fwCtrl.Save(this.captures[CurrentCapture - 1].Template, fileName);
                return true;
            }
            catch (DorlaVoException) {
                return false;
            }
        }
        #endregion
    }
}
