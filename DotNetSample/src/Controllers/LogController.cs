/*
 * Log sink that takes messages and raises OnLog for listeners.
 */
using System;

namespace DotNetSample.Controllers
{
    public interface LogController
    {
        event OnLog OnLog;

        void Log(String message);
    }
}
