/*
 * Declares the log and image callback delegate types and the enrollment controller contract:
 * enrolling under an id, exposing a required capture count and the current capture, and raising
 * OnImage with each capture's data.
 */
using System;

namespace DotNetSample.Controllers
{
    public delegate void OnLog(String message);

    public delegate void OnImage(PrinoMex.DataTypes.FingerprintImage image, PrinoMex.DataTypes.FingerprintTemplate template, PrinoMex.DataTypes.FingerprintImage imageTemplate, int nfiq, int contrast);

    public delegate void ImageHandler(PrinoMex.DataTypes.FingerprintImage originalImage, PrinoMex.DataTypes.FingerprintTemplate template, PrinoMex.DataTypes.FingerprintImage templateImage, int nfiq, int contrast);

    public interface EnrollController : CaptureCapableController
    {
        bool Enroll(String id);

        int RequiredCaptureCount { get; }

        int CurrentCapture { get; }

        event OnImage OnImage;
    }
}
