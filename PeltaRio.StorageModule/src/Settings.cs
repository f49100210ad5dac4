/*
 * Holds the signed-in account's OAuth keys and tokens, its user identity, the system state and
 * startup and pause preferences, all as plain settable properties.
 */
using PeltaRio.Core.Storage;
using System;

namespace PeltaRio.StorageModule
{
    public class Settings : ISettings
    {
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }

        public string FullName { get; set; }

        public string OAuthToken { get; set; }

        public string OAuthTokenSecret { get; set; }

        public string OAuthVerifier { get; set; }

        public SystemStates SystemState { get; set; }


        public string UserName { get; set; }

        public string UserNSID { get; set; }

        public string FullNameOrUserName 
        {  
            get
            {
                // Falls back to UserName when FullName is null or empty, and returns null if both
                // are unset.
                if (!String.IsNullOrEmpty(FullName))
                    return FullName;

                return UserName;
            } 
        }

        public bool IsDranorelUserPrepped { get; set; }
                
        public bool DontRunAtStartup { get; set; }
        /// <summary>
        /// Left unset, this is DateTime.MinValue, a time that is always in the past.
        /// </summary>
        public DateTime PausedUntil { get; set; }
    }
}
