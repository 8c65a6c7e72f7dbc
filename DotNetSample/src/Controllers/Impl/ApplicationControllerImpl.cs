using System;
using System.Windows.Forms;
using DotNetSample.Models;

namespace DotNetSample.Controllers.Impl
{
	/// <summary>
	/// Implements ApplicationController.
	/// </summary>
	class ApplicationControllerImpl : ApplicationController
	{
		/// <summary>
		/// Controller factory.
		/// </summary>
		private ControllerFactory ctrlFactory;
		
		/// <summary>
		/// Constructs a new ApplicationControllerImpl.
		/// </summary>
		/// <param name="ctrlFactory">Controller factory.</param>
		public ApplicationControllerImpl(ControllerFactory ctrlFactory)
		{
			this.ctrlFactory = ctrlFactory;
		}
		
		/// <summary>
		/// Starts the application.
		/// </summary>
		/// <remarks>
		///	Verifies the environment and starts the user-interface.
		/// </remarks>
		public void Start()
		{
			// These calls must come before any window is created.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Each GetDatabaseController call asks the factory for a new controller, so the DAO
			// comes from a second controller.
			if (!GetDatabaseController().Setup())
			{
				MessageBox.Show("Could not initialize the database.", "Database Error");
				return;
			}

			if (!performWelcome())
			{
				return;
			}

			if (!performLicenseCheck())
			{
				return;
			}

			// Any exception escaping the main window is shown before the application ends.
			try
			{
				LogControllerImpl logCtrl = new LogControllerImpl();
                ProfileDAO pdao = GetDatabaseController().GetProfileDAO();
				Application.Run(
					new MainWindow(
						logCtrl,
                        ctrlFactory.CreateEnrollController(logCtrl, pdao),
                        ctrlFactory.CreateVerifyController(logCtrl, pdao),
                        pdao
					)
				);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Error");
			}
		}
		
		/// <summary>
		/// Performs the user welcome.
		/// </summary>
		/// <returns>Returns true if the welcome was done, false otherwise.</returns>
		private bool performWelcome()
		{
			DialogResult res = new WizardWelcomeWindow().ShowDialog();
			return res == DialogResult.OK;
		}

		/// <summary>
		/// Performs the license check.
		/// </summary>
		/// <returns>Returns true if the license is OK, false otherwise.</returns>
		private bool performLicenseCheck()
		{
			LicenseController licenseController = ctrlFactory.CreateLicenseController();

			bool again;
			// The checks run in order: exists, machine, valid. Only the first one that fails shows
			// its window. OK re-runs every check, and any other result aborts the start.
			do
			{
				again = false;
				Form window = null;
				if (!again && !licenseController.Exists())
				{
					again = true;
					window = new WizardLicenseNotFoundWindow();
				}

				if (!again && !licenseController.MachineCheck())
				{
					again = true;
					window = new WizardLicenseMacAddressErrorWindow();
				}

				if (!again && !licenseController.IsValid())
				{
					again = true;
					window = new WizardLicenseInvalidWindow();
				}

				if (again)
				{
					// The window is always set when again is true.
					if (window.ShowDialog() != DialogResult.OK)
					{
						return false;
					}
				}
			} while (again);

			return true;
		}

		/// <summary>
		/// Gets a database controller to be used by the application.
		/// </summary>
		/// <returns>Returns the database controller.</returns>
		private DatabaseController GetDatabaseController()
		{
			return ctrlFactory.CreateDatabaseController();
		}
	}
}
