/*
 * A capture source that can be started, stopped, disposed and saved to files.
 */
using System;

namespace DotNetSample.Controllers
{
    public interface CaptureCapableController : CanCapture, IDisposable
    {
        void Start();

        void Stop();
    }
}
