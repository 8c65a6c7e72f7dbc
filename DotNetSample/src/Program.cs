/*
 * Starts the application on an STA thread by building the application controller from a controller
 * factory and calling Start.
 */
using System;
using System.Windows.Forms;

using DotNetSample.Controllers;
using DotNetSample.Controllers.Impl;

namespace DotNetSample
{
    static class Program
    {
        /// <summary>
        /// Main entry point of application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ApplicationControllerImpl appController = new ApplicationControllerImpl(new ControllerFactoryImpl());
            appController.Start();
        }
    }
}
