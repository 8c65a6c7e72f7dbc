using System;
using System.IO;
using System.Threading;
using PrinoMex.DataTypes;
using PrinoMex.Tests;
using DotNetSample.Controllers;
using DotNetSample.Controllers.Impl;
using DotNetSample.Models;
using Xunit;

namespace DotNetSample.Tests
{
    /// <summary>
    /// The program's parts joined as it joins them: one factory, one log, the profile store of a
    /// database controller, and a reader folder that the tests place fingers in.
    /// </summary>
    static class Sample
    {
        public static readonly ControllerFactoryImpl Factory = new ControllerFactoryImpl();
        public static readonly LogControllerImpl Log = new LogControllerImpl();
        public static readonly string Reader = Fingers.TempPath();
        public static readonly ProfileDAO Profiles;

        static Sample()
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            Directory.CreateDirectory(Reader);
            Environment.SetEnvironmentVariable("DORLAVO_SENSOR_DIR", Reader);
            Assert.True(Factory.CreateDatabaseController().Setup());
            Profiles = Factory.CreateDatabaseController().GetProfileDAO();

            // The first framework controller starts the toolkit, once the stand-in accepts the
            // licence; the reader then plugs and captures.
            WithToolkit.StandInAcceptLicense(1);
            ManualResetEventSlim capturing = new ManualResetEventSlim();
            OnLog started = message => { if (message.StartsWith("Starting capture")) capturing.Set(); };
            Log.OnLog += started;
            Factory.CreateFrameworkController(Log);
            Assert.True(capturing.Wait(5000), "the reader did not plug");
            Log.OnLog -= started;
        }

        /// <summary>
        /// Places the finger on the reader and waits until the controller's OnImage has seen it.
        /// </summary>
        public static void Capture(Action<OnImage> subscribe, Action<OnImage> unsubscribe, FingerprintImage finger)
        {
            SemaphoreSlim seen = new SemaphoreSlim(0);
            OnImage handler = (image, template, templateImage, nfiq, contrast) => seen.Release();
            subscribe(handler);
            try
            {
                string written = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                File.WriteAllBytes(written, Fingers.Pgm(finger));
                File.Move(written, Path.Combine(Reader, Guid.NewGuid().ToString("N") + ".pgm"));
                Assert.True(seen.Wait(5000), "no image from the reader");
            }
            finally
            {
                unsubscribe(handler);
            }
        }

        public static void Capture(EnrollController enroll, FingerprintImage finger)
        {
            Capture(h => enroll.OnImage += h, h => enroll.OnImage -= h, finger);
        }

        public static void Capture(VerifyController verify, FingerprintImage finger)
        {
            Capture(h => verify.OnImage += h, h => verify.OnImage -= h, finger);
        }

        /// <summary>
        /// Enrols a profile with three captures of the whorl, as the main window does.
        /// </summary>
        public static string Enroll()
        {
            string id = "profile-" + Guid.NewGuid().ToString("N");
            using (EnrollController enroll = Factory.CreateEnrollController(Log, Profiles))
            {
                for (int i = 1; i <= enroll.RequiredCaptureCount; i++)
                {
                    Capture(enroll, Fingers.Whorl(i));
                }
                Assert.True(enroll.Enroll(id));
            }
            return id;
        }
    }
}
