// Stand-in for the host application's root services: the progress delegate, the application
// logger and the controller user interface manager.
using System;

namespace ABB.Robotics.RobotStudio
{
    public delegate void ProgressNotification(double progress);
}

namespace ABB.Robotics.RobotStudio.Diagnostics
{
    public static class ApplicationLogger
    {
        public static void LogException(Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }
}

namespace ABB.Robotics.RobotStudio.Controllers
{
    public static class ControllerManager
    {
        /// <summary>The host opens the document in its editor; here it is only named on the console.</summary>
        public static void ShowControllerUserInterface(string documentId)
        {
            Console.WriteLine("Open " + documentId);
        }
    }
}
