/*
 * Bundles one capture's image, template, template image and two quality figures; the private
 * setters mean outside code can only read them once the object is built.
 */
using PrinoMex.DataTypes;

namespace DotNetSample.Controllers
{
    class CaptureData
    {
        /// <summary>
        /// Stores each argument as given, with no null or range checks.
        /// </summary>
        public CaptureData(FingerprintImage image, FingerprintTemplate template, FingerprintImage templateImage, int nfiq, int contrast)
        {
            Image = image;
            Template = template;
            TemplateImage = templateImage;
            Nfiq = nfiq;
            Contrast = contrast;
        }

        public FingerprintImage Image { get; private set; }
        public FingerprintTemplate Template { get; private set; }
        public FingerprintImage TemplateImage { get; private set; }
        public int Nfiq { get; private set; }
        public int Contrast { get; private set; }
    }
}
