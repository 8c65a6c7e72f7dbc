using System;

namespace DotNetSample.Controllers
{
    /// <summary>
    /// Disposing should end capture, as VerifyControllerImpl.Dispose calls Stop.
    /// </summary>
    public interface CaptureCapableController : IDisposable
    {
        void Start();

        void Stop();

        bool SaveImage(String fileName);

        bool SaveTemplate(String fileName);
    }
}
