/*
 * Drives a folder-backed reader through one capture session and checks the events it raises, in
 * order. The constructor creates a temporary folder, points DORLAVO_SENSOR_DIR at it and
 * subscribes four handlers. Each handler pushes a short text line into a blocking queue. The test
 * drops PGM files into the folder through Place and reads the queue through Next, so each
 * assertion compares text lines in the order the events arrived. Dispose unsubscribes the handlers
 * before the base finalizes the toolkit, then deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using PrinoMex.DataTypes;
using PrinoMex.Events;
using Xunit;

namespace PrinoMex.Tests
{
    public class CaptureTests : WithToolkit
    {
        /// <summary>
        /// A fresh random path for each test instance, so runs never share a reader folder.
        /// </summary>
        private readonly string folder = Fingers.TempPath();
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private FingerprintImage captured;

        public CaptureTests()
        {
            Directory.CreateDirectory(folder);
            // Set before the test calls CapInitialize, which then reports this folder's path as
            // the plugged-in sensor id.
            Environment.SetEnvironmentVariable("DORLAVO_SENSOR_DIR", folder);
            sdk.OnStatus += OnStatus;
            sdk.OnFinger += OnFinger;
            sdk.OnFrame += OnFrame;
            sdk.OnImage += OnImage;
        }

        /// <summary>
        /// The handlers come off the shared Instance first; otherwise a later test's events would
        /// still land in this queue.
        /// </summary>
        public override void Dispose()
        {
            sdk.OnStatus -= OnStatus;
            sdk.OnFinger -= OnFinger;
            sdk.OnFrame -= OnFrame;
            sdk.OnImage -= OnImage;
            base.Dispose();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FingersPlacedInTheReaderFolderAreCaptured()
        {
            // No capture events are expected for this file: the first queued line must be the plug
            // status.
            Place("before.pgm", Fingers.Arch(1));
            sdk.CapInitialize();
            Assert.Equal("status " + folder + " SensorPlug", Next());

            sdk.CapSetAutomaticCaptureType(CaptureType.Rolled);
            Assert.Equal(CaptureType.Rolled, sdk.CapGetAutomaticCaptureType(folder));
            sdk.CapSetReaderInfo(folder, new Dictionary<string, string> { { "model", "folder" } });

            sdk.CapStartCapture(folder);
            FingerprintImage whorl = Fingers.Whorl(2);
            Place("finger.pgm", whorl);
            // One placed file yields exactly this sequence, with the image carrying the generated
            // 300x300 size and resolution 500.
            Assert.Equal(new[] { "finger FingerDown", "frame", "image Raw 300x300 500", "finger FingerUp" },
                new[] { Next(), Next(), Next(), Next() });
            // The received pixels equal the written ones, so the PGM header is stripped and the
            // pixels pass through unchanged.
            Assert.Equal(whorl.Buffer, captured.Buffer);

            // The newest file comes at once, on the caller's thread.
            sdk.CapCapture(folder);
            // The four Next calls emptied the queue, so a count of four means CapCapture raised a
            // full round of events before returning.
            Assert.Equal(4, events.Count);

            sdk.CapStopCapture(folder);
            Assert.Equal(Constants.GR_ERROR_SENSOR_NOT_CAPTURING, CodeOf(() => sdk.CapStopCapture(folder)));
            Assert.Equal(Constants.GR_ERROR_INVALID_ID_SENSOR, CodeOf(() => sdk.CapStartCapture("another reader")));

            // Removing the folder makes the reader report an unplug. The loop discards the
            // leftover events until that status arrives, and Next fails the test if it never does.
            Directory.Delete(folder, true);
            while (Next() != "status " + folder + " SensorUnplug")
            {
            }
            sdk.CapFinalizer();
        }

        private void Place(string name, FingerprintImage image)
        {
            // The file is written elsewhere and then moved in, so it appears in the folder already
            // complete.
            string written = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(written, Fingers.Pgm(image));
            File.Move(written, Path.Combine(folder, name));
        }

        private string Next()
        {
            string e;
            // Waits up to 5000 ms, failing the test instead of blocking forever.
            Assert.True(events.TryTake(out e, 5000), "no event from the reader");
            return e;
        }

        private void OnStatus(string source, StatusEventArgs se)
        {
            events.Add("status " + se.IdSensor + " " + se.EventType);
        }

        private void OnFinger(string source, FingerEventArgs fe)
        {
            events.Add("finger " + fe.EventType);
        }

        private void OnFrame(string source, FrameEventArgs fe)
        {
            events.Add("frame");
        }

        private void OnImage(string source, ImageEventArgs ie)
        {
            // Stored before the line is queued, so once Next returns the image line, captured
            // holds that image.
            captured = ie.ImageCaptured;
            events.Add("image " + captured.Format + " " + captured.Width + "x" + captured.Height + " " + captured.Resolution);
        }
    }
}
