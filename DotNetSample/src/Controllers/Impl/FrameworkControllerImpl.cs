using System;
using System.Collections.Generic;
using System.IO;
using PrinoMex;
using PrinoMex.DataTypes;
using PrinoMex.Events;
using PrinoMex.Exceptions;

namespace DotNetSample.Controllers.Impl
{
	/// <summary>
	/// Implements FrameworkController using the DorlaVo.
	/// </summary>
	class FrameworkControllerImpl : FrameworkController
	{
		/// <summary>
		/// All state is static, so every instance shares one SDK, one device set and one set of
		/// flags. The static constructor sets them up once, on first use of the class.
		/// </summary>
		private static readonly DorlaVo sdk;
		private static readonly ISet<String> devices;
		private static bool capturing;
		private static bool discardCaptures;
		private static bool consolidate;

		// Events
		private static event OnImage onImageHandlers;

		/// <summary>
		/// The log controller.
		/// </summary>
		private static LogController logCtrl;

		/// <summary>
		/// Constructs a new FrameworkControllerImpl.
		/// </summary>
		/// <param name="logCtrl">The LogController.</param>
		public FrameworkControllerImpl(LogController logCtrl)
		{
			// Only the first constructor's log controller is kept. Later instances do not replace
			// it.
			if (FrameworkControllerImpl.logCtrl == null)
			{
				FrameworkControllerImpl.logCtrl = logCtrl;
			}
		}

		/// <summary>
		/// Enables consolidation.
		/// </summary>
		public void EnableConsolidation()
		{
			// StartConsolidation is called only on the switch from off to on. Disabling calls
			// nothing on the SDK, so the next enable starts consolidation again.
			if (consolidate)
			{
				return;
			}

			consolidate = true;
			sdk.StartConsolidation();
		}

		/// <summary>
		/// Disables consolidation.
		/// </summary>
		public void DisableConsolidation()
		{
			consolidate = false;
		}

		/// <summary>
		/// Starts the capture process.
		/// </summary>
		public void StartCapture()
		{
			if (!capturing)
			{
				// A repeated call while already capturing does nothing.
				capturing = true;
				foreach (String device in devices)
				{
					Log("Starting capture on device " + device + ".");
					sdk.CapStartCapture(device);
				}
			}
		}

		/// <summary>
		/// Stops the capture process.
		/// </summary>
		public void StopCapture()
		{
			if (capturing)
			{
				capturing = false;
				foreach (String device in devices)
				{
					Log("Stopping capture on device " + device + ".");
					sdk.CapStopCapture(device);
				}
			}
		}


		/// <summary>
		/// Performs the verification of two fingerprint templates.
		/// </summary>
		/// <param name="templ1">The first template.</param>
		/// <param name="templ2">The second template.</param>
		/// <returns>The score of verification.</returns>
		public int Verify(FingerprintTemplate templ1, FingerprintTemplate templ2)
		{
			VerificationResult result = sdk.Verify(templ1, templ2);
			return result.Score;
		}


		/// <summary>
		/// Saves the fingerprint image to a file.
		/// </summary>
		/// <param name="image">The fingerprint image.</param>
		/// <param name="fileName">The file where the fingerprint will be saved.</param>
		public void Save(FingerprintImage image, string fileName)
		{
			// The image is always converted to WSQ before saving, whatever the file name says.
			image = sdk.ConvertImage(image, ImageFormat.WSQ);
			sdk.SaveToFile(image, fileName);
		}

		/// <summary>
		/// Saves the fingerprint template to an ISO file.
		/// </summary>
		/// <param name="template">The fingerprint template.</param>
		/// <param name="fileName">The file where the fingerprint will be saved.</param>
		public void Save(FingerprintTemplate template, string fileName)
		{
			// FileMode.Create overwrites an existing file. Only the raw template buffer is
			// written, with nothing around it.
			using (FileStream fs = new FileStream(fileName, FileMode.Create))
			{
				using (BinaryWriter w = new BinaryWriter(fs))
				{
					w.Write(template.Buffer);
					w.Flush();
				}
			}
		}

		/// <summary>
		/// Enables the capture of an image, but discards it.
		/// </summary>
		public void EnableDiscardingCaptures()
		{
			discardCaptures = true;
		}

		/// <summary>
		/// Stops discarding captured images.
		/// </summary>
		public void DisableDiscardingCaptures()
		{
			discardCaptures = false;
		}

		#region DorlaVo framework events

		/// <summary>
		/// Called when the event status is fired.
		/// </summary>
		/// <param name="source">The device which fired the event.</param>
		/// <param name="se">The fired event.</param>
		private static void OnStatusHandler(String source, StatusEventArgs se)
		{
			switch (se.EventType)
			{
				case StatusEventType.SensorUnplug: // sensor removed
					OnDeviceCommunicationBreak(source, se);
					break;
				case StatusEventType.SensorPlug: // sensor inserted
					OnDeviceCommunicationResume(source, se);
					break;
			}
		}

		/// <summary>
		/// Called when the event DeviceCommunicationResume is fired.
		/// </summary>
		/// <param name="source">The device which fired the event.</param>
		/// <param name="se">The fired event.</param>
		private static void OnDeviceCommunicationResume(String source, StatusEventArgs se)
		{
			// The set ignores a device that is already present, so a repeated resume event adds
			// nothing.
			devices.Add(source);
			Log("Device " + source + " plugged.");

			// A new device starts capturing only while capture is on. A start failure is only
			// logged, so nothing is thrown back into the SDK's event.
			if (capturing)
			{
				Log("Starting capture on device " + source + ".");
				try
				{
					sdk.CapStartCapture(source);
				}
				catch (DorlaVoException) { Log("Failed to start capture on device " + source + "."); }
			}
		}


		/// <summary>
		/// Called when the event DeviceCommunicationBreak is fired.
		/// </summary>
		/// <param name="source">The device which fired the event.</param>
		/// <param name="se">The fired event.</param>
		private static void OnDeviceCommunicationBreak(String source, StatusEventArgs se)
		{
			Log("Device " + source + " unplugged.");
			// Removing an unknown device does nothing. No stop call is made for the device.
			devices.Remove(source);
		}

		/// <summary>
		/// Called when the finger event is fired.
		/// </summary>
		/// <param name="source">The device which fired the event.</param>
		/// <param name="fe">The fired event.</param>
		private static void OnFingerHandler(String source, FingerEventArgs fe)
		{
			switch (fe.EventType)
			{
                case FingerEventType.FingerDown:
					Log("Finger down on device " + source + ".");
					break;

                case FingerEventType.FingerUp:
					Log("Finger up on device " + source + ".");
					break;
			}
		}

		/// <summary>
		/// Called when the frame event is fired.
		/// </summary>
		/// <param name="source">The device which fired the event.</param>
		/// <param name="fe">The fired event.</param>
		public static void OnFrameHandler(String source, FrameEventArgs fe)
		{
		}

		/// <summary>
		/// Called when the image event is fired.
		/// </summary>
		/// <param name="source">The device which fired the event.</param>
		/// <param name="fe">The fired event.</param>
		public static void OnImageHandler(String source, ImageEventArgs fe)
		{
			// Discarded images are dropped before logging and extraction, so handlers never see
			// them.
			if (discardCaptures)
			{
				return;
			}

			Log("Image captured on device " + source + ".");

			try
			{
				FingerprintTemplate template = sdk.Extract(fe.ImageCaptured, TemplateFormat.ISO, TemplateEncoding.Normal);
				FingerprintImage image = sdk.BiometricDisplay(fe.ImageCaptured, template);
				int nfiq = sdk.nfiq(fe.ImageCaptured);
				int contrast = sdk.contrast(fe.ImageCaptured);

				// The single-image template from Extract is passed on unless consolidation returns
				// a template to replace it.
				if (consolidate)
				{
					try
					{
						ConsolidationResult consolResult = sdk.Consolidate(
							fe.ImageCaptured,
							TemplateFormat.ISO,
							TemplateEncoding.Normal);
                        
						if (consolResult.Template != null)
						{
							template = consolResult.Template;
						}
					}
					catch (NullReferenceException)
					{
						Log("Error consolidating the template. Perform the capture again.");
						
						// On this error the handlers are not called for this image.
						return;
					}
				}

				// The event is null while no handler is subscribed.
				if (onImageHandlers != null)
				{
					onImageHandlers(fe.ImageCaptured, template, image, nfiq, contrast);
				}
			}
			catch (DorlaVoException)
			{
				Log("Error extracting the template. Please, capture again.");
			}
		}

		/// <summary>
		/// Adds an event handler.
		/// </summary>
		/// <param name="handler">The event delegate.</param>
		public void AddImageHandler(OnImage handler)
		{
			onImageHandlers += handler;
		}

		/// <summary>
		/// Removes an event handler.
		/// </summary>
		/// <param name="handler">The event delegate.</param>
		public void RemoveImageHandler(OnImage handler)
		{
			onImageHandlers -= handler;
		}

		/// <summary>
		/// Logs a message.
		/// </summary>
		/// <param name="message">The messages to be logged.</param>
		public static void Log(String message)
		{
			// Messages are dropped until an instance has been constructed with a log controller.
			if (logCtrl != null)
			{
				logCtrl.Log(message);
			}
		}

		#endregion

		/// <summary>
		/// Initializes FrameworkController static fields.
		/// </summary>
		static FrameworkControllerImpl()
		{
			capturing = false;
			discardCaptures = false;
			consolidate = false;

			devices = new HashSet<String>();

			sdk = DorlaVo.Instance;

			// Handlers are attached before Initialize, so events the SDK raises during
			// initialization reach them.
			sdk.OnStatus += new StatusEventHandler(OnStatusHandler);
			sdk.OnFinger += new FingerEventHandler(OnFingerHandler);
			sdk.OnFrame += new FrameEventHandler(OnFrameHandler);
			sdk.OnImage += new ImageEventHandler(OnImageHandler);

			sdk.Initialize();

			// From here on, devices reported as resumed start capturing as they appear, those
			// already attached that CapInitialize reports included. StartCapture does nothing
			// until StopCapture has been called.
			capturing = true;
			sdk.CapInitialize();
		}
	}
}
