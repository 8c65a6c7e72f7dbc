namespace DotNetSample.Controllers
{
    /**
     * Handles all software license management.
     */
    interface LicenseController
    {
        /// <summary>
        /// Presence, machine check and validity are queried separately, and each returns its own
        /// result.
        /// </summary>
        bool Exists();

        bool MachineCheck();

        bool IsValid();
    }
}
