/*
 * Builds the controller objects, returning a new instance on every call with nothing cached. The
 * enroll and verify controllers each receive their own framework controller, created from the same
 * log controller that is passed to them.
 */
using DotNetSample.Controllers;
using DotNetSample.Models;

namespace DotNetSample.Controllers.Impl
{
    internal class ControllerFactoryImpl : ControllerFactory
    {
        public DatabaseController CreateDatabaseController()
        {
            return new DatabaseControllerImpl();
        }

        public LicenseController CreateLicenseController()
        {
            return new LicenseControllerImpl();
        }

        public FrameworkController CreateFrameworkController(LogController logCtrl)
        {
            return new FrameworkControllerImpl(logCtrl);
        }

        public EnrollController CreateEnrollController(LogController logCtrl, ProfileDAO profileDAO)
        {
            // Goes through CreateFrameworkController, so two enroll controllers never share one
            // framework controller.
            return new EnrollControllerImpl(logCtrl, profileDAO, this.CreateFrameworkController(logCtrl));
        }

        public VerifyController CreateVerifyController(LogController logCtrl, ProfileDAO profileDAO)
        {
            return new VerifyControllerImpl(logCtrl, profileDAO, this.CreateFrameworkController(logCtrl));
        }
    }
}
