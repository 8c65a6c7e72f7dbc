/*
 * Passes each logged message to the OnLog subscribers; when none are attached, the message is
 * dropped.
 */
namespace DotNetSample.Controllers.Impl
{
    class LogControllerImpl : LogController
    {
        public event OnLog OnLog;

        public LogControllerImpl() { }

        public void Log(string message)
        {
            if (OnLog != null)
            {
                OnLog(message);
            }
        }
    }
}
