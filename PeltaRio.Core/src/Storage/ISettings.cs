/*
 * Declares the stored settings contract: OAuth credentials, account names, startup and pause
 * preferences, and the onboarding stage as a SystemStates value.
 */
using System;

namespace PeltaRio.Core.Storage
{
    /// <summary>
    /// New is zero, so it is also the default of an unset SystemStates.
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
        /// <summary>
        /// These equal New, so a switch can use only one of the three as a case label.
        /// </summary>
        Initialising = New
    }

    public interface ISettings
    {
        string ConsumerKey { get; }
        string ConsumerSecret { get; }
        string FullName { get; set; }
        string OAuthToken { get; set; }
        string OAuthTokenSecret { get; set; }
        string OAuthVerifier { get; set; }
        string UserNSID { get; set; }
        string UserName { get; set; }
        string FullNameOrUserName { get; }
        bool IsDranorelUserPrepped { get; set; }
        bool DontRunAtStartup { get; set; }
        SystemStates SystemState { get; set; }
        DateTime PausedUntil { get; set; }
    }
}
