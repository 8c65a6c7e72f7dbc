/*
 * Checks a license file kept under the common application data folder: whether it exists, whether
 * it is bound to this machine, and whether the library accepts it. MachineCheck reads the file's
 * lines. If any line carries the hardware key marker, some line must contain the lowercase address
 * of a local network interface; a file without the marker passes. IsValid tests the license by
 * starting and then finalizing the library singleton, and reports failure only through its
 * exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Linq;

using PrinoMex;
using PrinoMex.Exceptions;

namespace DotNetSample.Controllers.Impl
{
    class LicenseControllerImpl : LicenseController
    {
        internal static readonly String LICENSE_FILE_NAME = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Griaule"), "DorlaVoLicenseAgreement.txt");

        public LicenseControllerImpl() { }

        public Boolean Exists()
        {
            return File.Exists(LICENSE_FILE_NAME);
        }

        public Boolean MachineCheck() {
            IList<String> licenseData = GetLicenseData();
            // A file that is missing or unreadable (GetLicenseData returns null) or empty fails
            // the check.
            if (licenseData == null || licenseData.Count == 0)
            {
                return false;
            }

            Boolean existsKey = false;
            foreach (String line in licenseData)
            {
                if (line.Contains("hardware key:"))
                {
                    existsKey = true;
                    break;
                }
            }

            if (!existsKey)
            {
                return true;
            } else {
                IList<String> macAddresses = GetMacAddresses();
                foreach (String macAddress in macAddresses)
                {
                    foreach (String line in licenseData)
                    {
                        // This is a substring match on the lowercase hex form without separators,
                        // e.g. "001a2b3c4d5e", so an address stored in uppercase in the file does
                        // not match.
                        if (line.Contains(macAddress))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        private IList<String> GetLicenseData() {
            try 
            {
                return new List<String>(File.ReadAllLines(LICENSE_FILE_NAME));
            }
            catch (IOException)
            {
                // Only IOException is caught here, and the null it returns makes MachineCheck
                // return false.
                return null;
            }
        } 

        private IList<String> GetMacAddresses()
        {
            List<String> macAddresses = new List<String>();
            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            foreach(NetworkInterface networkInterface in nis)
            {
                PhysicalAddress address = networkInterface.GetPhysicalAddress();
                String macAddress = address.ToString().ToLowerInvariant();
                // An interface with no physical address gives an empty string, and an empty string
                // is contained in every line, so it is skipped.
                if (macAddress.Count() > 0)
                {
                    macAddresses.Add(macAddress);
                }
            }

            return macAddresses;
        }

        public Boolean IsValid() 
        {
            try
            {
                DorlaVo.Instance.Initialize();
                // Finalizer runs right after Initialize, so a successful check leaves the
                // singleton finalized again.
                DorlaVo.Instance.Finalizer();

                return true;
            }
            catch (DorlaVoException)
            {
                return false;
            }
        } 
    }
}
