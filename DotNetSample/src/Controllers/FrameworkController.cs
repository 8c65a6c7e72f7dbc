/*
 * Fronts the fingerprint framework: starting and stopping capture, toggling consolidation and
 * capture discarding, matching two templates to an int score, routing captures to OnImage
 * handlers, and saving images or templates.
 */
using PrinoMex.DataTypes;

namespace DotNetSample.Controllers
{
    public interface FrameworkController
    {
        void StartCapture();

        void StopCapture();

        int Verify(FingerprintTemplate templ1, FingerprintTemplate templ2);

        void EnableConsolidation();

        void DisableConsolidation();

        void EnableDiscardingCaptures();

        void DisableDiscardingCaptures();

        void AddImageHandler(OnImage handler);

        void RemoveImageHandler(OnImage handler);

        void Save(FingerprintImage image, string fileName);

        void Save(FingerprintTemplate template, string fileName);
    }
}
