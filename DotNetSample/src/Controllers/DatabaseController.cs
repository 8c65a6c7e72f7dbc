/*
 * Prepares the database through Setup and hands out its profile DAO.
 */
using DotNetSample.Models;

namespace DotNetSample.Controllers
{
    interface DatabaseController
    {
        bool Setup();

        ProfileDAO GetProfileDAO();
    }
}
