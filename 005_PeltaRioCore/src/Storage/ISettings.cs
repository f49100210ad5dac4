using System;

namespace PeltaRio.Core.Storage
{
    /// <summary>
    /// Onboarding steps in order; each step follows the previous one, so compare against the later
    /// steps before skipping setup.
    /// </summary>
    public enum SystemStates
    {
        New,
        Authenticated,
        TopLevelFoldersSelected,
        OnboardingCompleted,

        /// <summary>
        /// Other names the callers use for New.
        /// </summary>
        Startup = New,
        Initialising = New
    }

    /// <summary>
    /// Settings for the app and the signed-in account, loaded and saved through the repository.
    /// </summary>
    public interface ISettings
    {
        string K { get; }
        string SS { get; }
        string FullName { get; set; }
        string OA_T { get; set; }
        string OA_TS { get; set; }
        string OAuthVerifier { get; set; }
        string UserNSID { get; set; }
        string UserName { get; set; }
        /// <summary>
        /// Falls back to the user name when no full name is set.
        /// </summary>
        string FullNameOrUserName { get; }
        bool IsDranorelUserPrepped { get; set; }
        bool DontRunAtStartup { get; set; }
        SystemStates SystemState { get; set; }
        /// <summary>
        /// Uploads stay paused until this time passes.
        /// </summary>
        DateTime PausedUntil { get; set; }
    }
}
