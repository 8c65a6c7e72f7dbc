/*
 * Checks the toolkit's lifecycle, error checking and licence settings without the WithToolkit
 * base, so each test calls Initialize and Finalizer itself or needs neither. The licence switch is
 * turned on once before the first Initialize.
 */
using PrinoMex.Exceptions;
using Xunit;

namespace PrinoMex.Tests
{
    public class StartAndLicenseTests
    {
        private readonly DorlaVo sdk = DorlaVo.Instance;

        [Fact]
        public void InitializeFinalizeAndInitializeAgain()
        {
            WithToolkit.StandInAcceptLicense(1);
            sdk.Initialize();
            Assert.True(sdk.Version().Major > 0);
            // After Finalizer, calls report not initialized, including a second Finalizer;
            // Initialize then works again without another licence call.
            sdk.Finalizer();

            Assert.Equal(Constants.GR_ERROR_NOT_INITIALIZED, Assert.Throws<DorlaVoException>(() => sdk.StartConsolidation()).ErrorCode);
            Assert.Equal(Constants.GR_ERROR_NOT_INITIALIZED, Assert.Throws<DorlaVoException>(() => sdk.Finalizer()).ErrorCode);

            sdk.Initialize();
            sdk.StartConsolidation();
            sdk.Finalizer();
        }

        [Fact]
        public void CheckErrorPassesResultsAndThrowsErrors()
        {
            // CheckError returns non-error codes unchanged, GR_MATCH included, and throws with the
            // code for an error.
            Assert.Equal(Constants.GR_OK, DorlaVoException.CheckError(Constants.GR_OK));
            Assert.Equal(Constants.GR_MATCH, DorlaVoException.CheckError(Constants.GR_MATCH));
            Assert.Equal(Constants.GR_ERROR_SENSOR, Assert.Throws<DorlaVoException>(() => DorlaVoException.CheckError(Constants.GR_ERROR_SENSOR)).ErrorCode);
        }

        [Fact]
        public void LicenseFolderAndHostAreKept()
        {
            sdk.SetLicenseFolder("/var/lib/dorlavo/license");
            sdk.SetLicenseServerHost("license.invalid");
            Assert.Equal("/var/lib/dorlavo/license", sdk.GetLicenseFolder());
            Assert.Equal("license.invalid", sdk.GetLicenseServerHost());

            // MaxStringSize bounds strings read back. Eight is shorter than the folder path set
            // above, so the read fails for lack of space. The finally block restores the size,
            // because the instance is shared.
            int size = sdk.MaxStringSize;
            sdk.MaxStringSize = 8;
            try
            {
                Assert.Equal(Constants.GR_ERROR_NOT_ENOUGH_SPACE, Assert.Throws<DorlaVoException>(() => sdk.GetLicenseFolder()).ErrorCode);
            }
            finally
            {
                sdk.MaxStringSize = size;
            }
        }

        [Fact]
        public void InstallLicenseIsRefused()
        {
            // The test expects an internet-connection error from InstallLicense for this key.
            DorlaVoException e = Assert.Throws<DorlaVoException>(() => sdk.InstallLicense("ANY-PRODUCT-KEY"));
            Assert.Equal(Constants.GR_ERROR_INTERNET_CONNECTION, e.ErrorCode);
        }
    }
}
