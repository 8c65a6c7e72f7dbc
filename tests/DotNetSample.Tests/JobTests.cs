using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using PrinoMex;
using PrinoMex.Tests;
using DotNetSample.Controllers;
using DotNetSample.Controllers.Impl;
using DotNetSample.Models;
using Xunit;

namespace DotNetSample.Tests
{
    public class EnrollAndVerifyTests
    {
        [Fact]
        public void EnrollingStoresAProfileAfterThreeCaptures()
        {
            string id = "profile-" + Guid.NewGuid().ToString("N");
            using (EnrollController enroll = Sample.Factory.CreateEnrollController(Sample.Log, Sample.Profiles))
            {
                Sample.Capture(enroll, Fingers.Whorl(1));
                Sample.Capture(enroll, Fingers.Whorl(2));
                // Two captures are one short of three, and Enroll then throws rather than
                // returning false.
                Assert.Throws<InvalidOperationException>(() => enroll.Enroll(id));
                Sample.Capture(enroll, Fingers.Whorl(3));
                Assert.Equal(3, enroll.CurrentCapture);

                Assert.True(enroll.Enroll(id));
                Assert.True(Sample.Profiles.Exists(id));
                Assert.Equal(0, enroll.CurrentCapture);

                for (int i = 1; i <= 3; i++)
                {
                    Sample.Capture(enroll, Fingers.Whorl(i));
                }
                // Three new captures under an id already stored make Enroll return false.
                Assert.False(enroll.Enroll(id));
            }
        }

        [Fact]
        public void VerifyingScoresTheSameFingerAboveTheThresholdAndAnotherBelow()
        {
            string id = Sample.Enroll();
            using (VerifyController verify = Sample.Factory.CreateVerifyController(Sample.Log, Sample.Profiles))
            {
                // -1 means no score: here nothing has been captured yet, and below the id is
                // unknown or null.
                Assert.Equal(-1, verify.Verify(id));

                Sample.Capture(verify, Fingers.Whorl(4));
                // A new whorl capture with its own noise seed still has to reach the default
                // threshold.
                Assert.True(verify.Verify(id) >= Constants.GR_DEFAULT_VERI_THRESHOLD);
                Assert.Equal(-1, verify.Verify("no such profile"));
                Assert.Equal(-1, verify.Verify(null));

                Sample.Capture(verify, Fingers.Arch(5));
                Assert.True(verify.Verify(id) < Constants.GR_DEFAULT_VERI_THRESHOLD);
            }
        }

        [Fact]
        public void SavingWritesTheLatestCaptureOnlyAfterOne()
        {
            string image = Fingers.TempPath(), template = Fingers.TempPath();
            try
            {
                using (EnrollController enroll = Sample.Factory.CreateEnrollController(Sample.Log, Sample.Profiles))
                {
                    Assert.False(enroll.SaveImage(image));
                    Assert.False(enroll.SaveTemplate(template));
                    Sample.Capture(enroll, Fingers.Whorl(1));
                    Assert.True(enroll.SaveImage(image));
                    Assert.True(enroll.SaveTemplate(template));
                    // 300 × 300 = 90,000 bytes is one capture's raw pixel count; the saved file
                    // must exceed it.
                    Assert.True(new FileInfo(image).Length > Fingers.Size * Fingers.Size);
                    Assert.True(new FileInfo(template).Length > 0);
                }
                using (VerifyController verify = Sample.Factory.CreateVerifyController(Sample.Log, Sample.Profiles))
                {
                    // A new controller holds no capture, even though the enroll one wrote both
                    // files.
                    Assert.False(verify.SaveImage(image));
                    Assert.False(verify.SaveTemplate(template));
                    Sample.Capture(verify, Fingers.Arch(1));
                    Assert.True(verify.SaveTemplate(template));
                }
            }
            finally
            {
                File.Delete(image);
                File.Delete(template);
            }
        }
    }

    public class DatabaseAndLicenseTests
    {
        [Fact]
        public void ProfilesAreStoredLoadedAndDeleted()
        {
            DatabaseController database = Sample.Factory.CreateDatabaseController();
            Assert.True(database.Setup());
            Assert.True(database.Setup());
            ProfileDAO profiles = database.GetProfileDAO();
            List<string> changes = new List<string>();
            profiles.OnDataChanged += (task, profile) => changes.Add(task + " " + (profile == null ? "-" : profile.GetId()));
            profiles.DeleteAll();

            Profile stored = new Profile();
            stored.SetId("ana");
            stored.SetImage(new byte[] { 1, 2, 3 });
            stored.SetTemplate(new byte[] { 4, 5 });
            Assert.True(profiles.Store(stored));
            Assert.False(profiles.Store(stored));

            Assert.True(profiles.Exists("ana"));
            Profile loaded = profiles.Load("ana");
            Assert.Equal(new byte[] { 1, 2, 3 }, loaded.GetImage());
            Assert.Equal(new byte[] { 4, 5 }, loaded.GetTemplate());
            Assert.Null(profiles.Load("bea"));
            Assert.Equal(new[] { "ana" }, profiles.LoadAllIds());

            profiles.DeleteAll();
            Assert.Empty(profiles.LoadAllIds());
            // DeleteAll passes a null profile, logged as "-"; the refused second Store added
            // nothing.
            Assert.Equal(new[] { "DeleteAll -", "Insert ana", "DeleteAll -" }, changes);
        }

        [Fact]
        public void LicenseMustExistNameThisMachineAndBeAcceptedByTheToolkit()
        {
            string file = LicenseControllerImpl.LICENSE_FILE_NAME;
            LicenseController license = Sample.Factory.CreateLicenseController();
            // The test writes and then deletes the licence file, so it needs a machine without
            // one.
            Assert.False(license.Exists(), "a licence is installed on this machine");
            Assert.False(license.MachineCheck());
            // PhysicalAddress.ToString gives bare hex digits; lowered, they form the key the final
            // check accepts.
            string mac = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().ToString().ToLowerInvariant()).First(a => a.Length > 0);

            string folder = Path.GetDirectoryName(file);
            // Only a folder created here is removed afterwards.
            bool made = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(file, "licensee: tests\n");
                Assert.True(license.Exists());
                Assert.True(license.MachineCheck());
                // With the toolkit refusing, a present file that passes the machine check is still
                // invalid; finally restores acceptance.
                WithToolkit.StandInAcceptLicense(0);
                try
                {
                    Assert.False(license.IsValid());
                }
                finally
                {
                    WithToolkit.StandInAcceptLicense(1);
                }

                File.WriteAllText(file, "licensee: tests\nhardware key: 000000000000\n");
                Assert.False(license.MachineCheck());

                File.WriteAllText(file, "licensee: tests\nhardware key: " + mac + "\n");
                Assert.True(license.MachineCheck());
            }
            finally
            {
                File.Delete(file);
                if (made)
                {
                    Directory.Delete(folder);
                }
            }
        }

        [Fact]
        public void FromHSVTurnsHueSectorsIntoColours()
        {
            Assert.Equal(new[] { 255, 0, 0 }, Rgb(Utils.FromHSV(0, 1, 1)));
            // Hue 150 is halfway through the 120–180 sector, so blue is half of 255, 127.5,
            // expected as 128.
            Assert.Equal(new[] { 0, 255, 128 }, Rgb(Utils.FromHSV(150, 1, 1)));
            Assert.Equal(new[] { 0, 0, 255 }, Rgb(Utils.FromHSV(240, 1, 1)));
            // Saturation 0 gives grey for any hue, at 0.5 × 255 = 127.5, again 128.
            Assert.Equal(new[] { 128, 128, 128 }, Rgb(Utils.FromHSV(60, 0, 0.5f)));
        }

        private static int[] Rgb(System.Drawing.Color color)
        {
            return new int[] { color.R, color.G, color.B };
        }
    }
}
