/*
 * Writes the latest captured image or template to a file, reporting success.
 */
using System;

namespace DotNetSample
{
    public interface CanCapture
    {
        bool SaveImage(String fileName);

        bool SaveTemplate(String fileName);
    }
}
