/*
 * Checks the image side of the toolkit: drawing a template over an image, converting between raw
 * and WSQ, saving and loading files, the processed images kept from the last extraction, and the
 * nfiq and contrast scores. Each test starts from an initialized toolkit and uses generated whorl
 * or blank images. Failures are checked by the error code that CodeOf takes from the thrown
 * exception.
 */
using System.IO;
using PrinoMex.DataTypes;
using Xunit;

namespace PrinoMex.Tests
{
    public class ImageTests : WithToolkit
    {
        [Fact]
        public void BiometricDisplayDrawsTheTemplateInTheColours()
        {
            FingerprintImage image = Fingers.Whorl(1);
            FingerprintTemplate template = Extract(image);
            sdk.SetBiometricDisplayColors(new BiometricDisplayColors { Minutiae = 0x123456, Direction = 0x654321 });

            FingerprintImage display = sdk.BiometricDisplay(image, template);

            Assert.Equal(ImageFormat.RGB, display.Format);
            // RGB output holds three bytes per pixel: a 300x300 image gives 270000 bytes.
            Assert.Equal(image.Width * image.Height * 3, display.Buffer.Length);
            Minutia point = sdk.DeserializeTemplate(template)[0];
            // Row-major offset of the first minutia's pixel; for example, X=10, Y=2 on width 300
            // gives 3*(2*300+10) = 1830.
            int at = 3 * (point.Y * image.Width + point.X);
            // That pixel takes the Minutiae colour, with its bytes from high to low as the three
            // channel values.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, new[] { display.Buffer[at], display.Buffer[at + 1], display.Buffer[at + 2] });
        }

        [Fact]
        public void ImagesConvertSaveAndLoad()
        {
            FingerprintImage image = Fingers.Whorl(1);
            string pgm = Fingers.TempPath(), wsq = Fingers.TempPath();
            try
            {
                FingerprintImage compressed = sdk.ConvertImage(image, ImageFormat.WSQ);
                Assert.Equal(ImageFormat.WSQ, compressed.Format);
                // The test expects the WSQ round trip to return exactly the original pixels.
                Assert.Equal(image.Buffer, sdk.ConvertImage(compressed, ImageFormat.Raw).Buffer);

                sdk.SaveToFile(image, pgm);
                // A saved PGM starts with 'P', as the Fingers.Pgm header does, and loading it
                // gives back the bare pixels.
                Assert.Equal((byte)'P', File.ReadAllBytes(pgm)[0]);
                Assert.Equal(image.Buffer, sdk.LoadFromFile(pgm).Buffer);

                // A WSQ file keeps its format on load and still decodes to the original pixels.
                sdk.SaveToFile(compressed, wsq);
                FingerprintImage loaded = sdk.LoadFromFile(wsq);
                Assert.Equal(ImageFormat.WSQ, loaded.Format);
                Assert.Equal(image.Buffer, sdk.ConvertImage(loaded, ImageFormat.Raw).Buffer);
            }
            finally
            {
                // Runs even when an assertion fails; File.Delete does not throw for a file that is
                // already missing.
                File.Delete(pgm);
                File.Delete(wsq);
            }

            Assert.Equal(Constants.GR_ERROR_INVALID_IMAGE_FORMAT, CodeOf(() => sdk.ConvertImage(image, ImageFormat.PNG)));
            // The file was deleted in the finally block, so loading it now fails to open.
            Assert.Equal(Constants.GR_ERROR_CANNOT_OPEN_FILE, CodeOf(() => sdk.LoadFromFile(pgm)));
        }

        [Fact]
        public void ProcessedImagesComeFromTheLastExtraction()
        {
            // Right after Initialize there has been no extraction, so no processed image exists.
            Assert.Equal(Constants.GR_ERROR_PROCESSED_IMAGE_NOT_EXTRACTED, CodeOf(() => sdk.GetProcessedImage(ProcessedImageType.Quality)));

            Extract(Fingers.Whorl(1));
            FingerprintImage quality = sdk.GetProcessedImage(ProcessedImageType.Quality);
            FingerprintImage direction = sdk.GetProcessedImage(ProcessedImageType.Directional);
            FingerprintImage density = sdk.GetProcessedImage(ProcessedImageType.FFT);
            Assert.Equal(Fingers.Size * Fingers.Size, quality.Buffer.Length);
            // Each processed image type yields its own map, one byte per pixel for the quality
            // map.
            Assert.NotEqual(quality.Buffer, direction.Buffer);
            Assert.NotEqual(direction.Buffer, density.Buffer);

            // With ProcessedImages off, a new extraction also drops the maps kept from the earlier
            // one, so the error returns.
            sdk.SetExtractionParameters(new ExtractionParameters { ProcessedImages = false });
            Extract(Fingers.Whorl(1));
            Assert.Equal(Constants.GR_ERROR_PROCESSED_IMAGE_NOT_EXTRACTED, CodeOf(() => sdk.GetProcessedImage(ProcessedImageType.Quality)));
            sdk.SetExtractionParameters(new ExtractionParameters { ProcessedImages = true });
            Extract(Fingers.Whorl(1));
            // Re-enabled and run on the same image, the quality map comes back byte for byte, so
            // it depends only on the pixels.
            Assert.Equal(quality.Buffer, sdk.GetProcessedImage(ProcessedImageType.Quality).Buffer);
        }

        [Fact]
        public void NfiqAndContrastFollowThePixels()
        {
            // Lower nfiq is better: the noisy whorl scores 2 or less and the flat grey blank
            // scores 5. The blank's uniform pixels give a contrast of 0.
            Assert.True(sdk.nfiq(Fingers.Whorl(1)) <= 2);
            Assert.True(sdk.contrast(Fingers.Whorl(1)) > 50);
            Assert.Equal(5, sdk.nfiq(Fingers.Blank()));
            Assert.Equal(0, sdk.contrast(Fingers.Blank()));
        }
    }
}
