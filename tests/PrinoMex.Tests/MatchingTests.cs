/*
 * Checks matching and templates: verification against the default threshold, setting verify
 * parameters, consolidating several images into one template, converting template encodings and
 * formats, turning a template into minutiae and back, and the cases where extraction refuses an
 * image. Whorls with different seeds stand for two captures of one finger, because the seed
 * changes only the noise. An arch stands for another finger.
 */
using System;
using System.Text;
using PrinoMex.DataTypes;
using Xunit;

namespace PrinoMex.Tests
{
    public class MatchingTests : WithToolkit
    {
        [Fact]
        public void SameFingerMatchesAnotherDoesNot()
        {
            FingerprintTemplate reference = Extract(Fingers.Whorl(1));

            // Seed 2 gives the same rings as the reference with different noise; the arch is a
            // different ridge pattern.
            VerificationResult same = sdk.Verify(Extract(Fingers.Whorl(2)), reference);
            VerificationResult other = sdk.Verify(Extract(Fingers.Arch(3)), reference);

            Assert.True(same.Match);
            Assert.True(same.Score >= Constants.GR_DEFAULT_VERI_THRESHOLD);
            Assert.False(other.Match);
            Assert.True(other.Score < Constants.GR_DEFAULT_VERI_THRESHOLD);
        }

        [Fact]
        public void VerifyParametersSetTheThresholdWithinRange()
        {
            Assert.Equal(Constants.GR_DEFAULT_VERI_THRESHOLD, sdk.GetVerifyParameters().Threshold);
            FingerprintTemplate reference = Extract(Fingers.Whorl(1));
            FingerprintTemplate other = Extract(Fingers.Arch(3));
            int score = sdk.Verify(other, reference).Score;

            // Setting the threshold to the arch's own score makes the pair match, so a score equal
            // to the threshold counts as a match. Math.Max keeps the value at or above
            // GR_MIN_THRESHOLD, below which SetVerifyParameters refuses.
            sdk.SetVerifyParameters(new VerifyParameters { Threshold = Math.Max(score, Constants.GR_MIN_THRESHOLD), RotationTolerance = 30 });
            Assert.True(sdk.Verify(other, reference).Match);

            // Each bound is checked on its own. The second call keeps a threshold the test treats
            // as valid, so only the rotation is out of range.
            Assert.Equal(Constants.GR_ERROR_PARAMETERS, CodeOf(() => sdk.SetVerifyParameters(new VerifyParameters { Threshold = Constants.GR_MIN_THRESHOLD - 1 })));
            Assert.Equal(Constants.GR_ERROR_PARAMETERS, CodeOf(() => sdk.SetVerifyParameters(new VerifyParameters { Threshold = 50, RotationTolerance = Constants.GR_ROT_MAX + 1 })));
        }

        [Fact]
        public void ConsolidationMergesImagesAndStartsAfresh()
        {
            sdk.StartConsolidation();
            ConsolidationResult result = null;
            // After image i, the quality equals i and the status is enum value i-1, so it steps 0,
            // 1, 2 over three whorls.
            for (int i = 1; i <= 3; i++)
            {
                result = sdk.Consolidate(Fingers.Whorl(i), TemplateFormat.ISO, TemplateEncoding.Normal);
                Assert.Equal(i, result.Quality);
                Assert.Equal((ConsolidationStatus)(i - 1), result.Status);
            }
            // The merged template matches an unseen capture of the same finger (seed 9).
            Assert.True(sdk.Verify(Extract(Fingers.Whorl(9)), result.Template).Match);

            // StartConsolidation discards the earlier images: the count returns to 1 and the
            // status to NotReady.
            sdk.StartConsolidation();
            result = sdk.Consolidate(Fingers.Arch(1), TemplateFormat.ISO, TemplateEncoding.Normal);
            Assert.Equal(1, result.Quality);
            Assert.Equal(ConsolidationStatus.NotReady, result.Status);
        }

        [Fact]
        public void TemplatesConvertBetweenEncodingsAndFormats()
        {
            FingerprintTemplate normal = Extract(Fingers.Whorl(1));

            FingerprintTemplate base64 = sdk.ConvertTemplate(normal, TemplateFormat.ISO, TemplateEncoding.Base64);
            // The Base64 encoding is the standard Base64 text of the normal bytes, stored as ASCII
            // bytes.
            Assert.Equal(Convert.ToBase64String(normal.Buffer), Encoding.ASCII.GetString(base64.Buffer));
            FingerprintTemplate ascii = sdk.ConvertTemplate(base64, TemplateFormat.ISO, TemplateEncoding.ASCII);
            // The ASCII encoding is uppercase hex with no separators; for example, bytes 0x0A 0xFF
            // become "0AFF" once the dashes are removed.
            Assert.Equal(BitConverter.ToString(normal.Buffer).Replace("-", ""), Encoding.ASCII.GetString(ascii.Buffer));
            // Converting back to Normal restores the exact bytes, from either text encoding.
            Assert.Equal(normal.Buffer, sdk.ConvertTemplate(ascii, TemplateFormat.ISO, TemplateEncoding.Normal).Buffer);

            // A template is read as the format it was made in, and no other.
            FingerprintTemplate ansi = sdk.ConvertTemplate(normal, TemplateFormat.ANSI, TemplateEncoding.Normal);
            // Verify reads each template in its declared format, so an ANSI copy still matches its
            // ISO source.
            Assert.True(sdk.Verify(ansi, normal).Match);
            FingerprintTemplate misread = new FingerprintTemplate(ansi.Buffer, 0, TemplateFormat.ISO, TemplateEncoding.Normal);
            // ANSI bytes labelled ISO fail with a format error, while three arbitrary bytes fail
            // with a separate invalid-template error.
            Assert.Equal(Constants.GR_ERROR_INVALID_TEMPLATE_FORMAT, CodeOf(() => sdk.Verify(misread, normal)));
            FingerprintTemplate garbage = new FingerprintTemplate(new byte[] { 1, 2, 3 }, 0, TemplateFormat.ISO, TemplateEncoding.Normal);
            Assert.Equal(Constants.GR_ERROR_INVALID_TEMPLATE, CodeOf(() => sdk.Verify(garbage, normal)));
        }

        [Fact]
        public void MinutiaeSerializeAndDeserialize()
        {
            FingerprintTemplate template = Extract(Fingers.Whorl(1));

            Minutia[] minutiae = sdk.DeserializeTemplate(template);

            Assert.NotEmpty(minutiae);
            // Each minutia carries three angles.
            Assert.Equal(3, minutiae[0].Angles.Length);
            // Serializing the minutiae back gives the identical bytes, so the round trip loses
            // nothing.
            Assert.Equal(template.Buffer, sdk.SerializeTemplate(minutiae, minutiae.Length, TemplateFormat.ISO, TemplateEncoding.Normal).Buffer);
        }

        [Fact]
        public void ExtractionRefusesBlankAndOutOfRangeImages()
        {
            // The blank fails on quality, a 40x40 image fails on size, and a resolution one below
            // the minimum fails on resolution.
            Assert.Equal(Constants.GR_ERROR_BAD_QUALITY, CodeOf(() => Extract(Fingers.Blank())));

            FingerprintImage small = new FingerprintImage(new byte[40 * 40], 40, 40, 500, ImageFormat.Raw, new FingerprintQuality());
            Assert.Equal(Constants.GR_ERROR_SIZE_OFF_RANGE, CodeOf(() => Extract(small)));
            FingerprintImage coarse = Fingers.Whorl(1);
            coarse.Resolution = Constants.GR_MIN_RESOLUTION - 1;
            Assert.Equal(Constants.GR_ERROR_RES_OFF_RANGE, CodeOf(() => Extract(coarse)));
        }
    }
}
