namespace DotNetSample.Controllers
{
    /**
     * Describes the common functionality of application controllers.
     */
    interface ApplicationController
    {
        /// <summary>
        /// Begins the controller's work. What starting involves is up to each implementation.
        /// </summary>
        void Start();
    }
}
