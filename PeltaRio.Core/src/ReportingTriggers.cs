// Stand-in for the analytics reporting: the analytics service is not part of this project, so
// each trigger is only recorded through System.Diagnostics.Trace, with no network.
using System;
using System.Diagnostics;

namespace PeltaRio.Core
{
    /// <summary>
    /// Reports application events; each call records its trigger name and values.
    /// </summary>
    public static class ReportingTriggers
    {
        private static void Record(string trigger, string value = "")
        {
            Trace.WriteLine(string.Format("ReportingTrigger {0} {1}", trigger, value));
        }

        public static void AppHandledException(Exception ex)
        {
            Record("AppHandledException", ex.GetType() + ": " + ex.Message);
        }

        public static void WelcomeDisplayed()
        {
            Record("WelcomeDisplayed");
        }

        public static void SetUsername(string username)
        {
            Record("SetUsername", username);
        }

        public static void WelcomeLoginComplete()
        {
            Record("WelcomeLoginComplete");
        }

        public static void WelcomeIntroDisplayed()
        {
            Record("WelcomeIntroDisplayed");
        }

        public static void WelcomeLoginDisplayed()
        {
            Record("WelcomeLoginDisplayed");
        }

        public static void WelcomeFoldersScreenDisplayed()
        {
            Record("WelcomeFoldersScreenDisplayed");
        }

        public static void WelcomeFoldersScreenComplete(int folderCount, bool hasDefaultFolders)
        {
            Record("WelcomeFoldersScreenComplete", folderCount + " " + hasDefaultFolders);
        }
    }
}
