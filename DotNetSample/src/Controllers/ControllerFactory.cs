/*
 * Abstract factory for the controllers; the framework controller gets the log controller, and the
 * enroll and verify controllers get both the log controller and the profile DAO when they are
 * created.
 */
using DotNetSample.Models;

namespace DotNetSample.Controllers
{
    interface ControllerFactory
    {
        DatabaseController CreateDatabaseController();

        LicenseController CreateLicenseController();

        FrameworkController CreateFrameworkController(LogController logCtrl);

        EnrollController CreateEnrollController(LogController logCtrl, ProfileDAO profileDAO);

        VerifyController CreateVerifyController(LogController logCtrl, ProfileDAO profileDAO);
    }
}
