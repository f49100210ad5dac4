/*
 * Gives every instance the same static Resources object, and looks up strings by key through
 * Resources.ResourceManager using Resources.Culture.
 */
using PeltaRio.Core.Localization;
using System.Text;

namespace PeltaRio.Core
{
    public class LocalizedStrings
    {
        private static Resources _localizedResources = new Resources();

        public Resources LocalizedResources { get { return _localizedResources; } }

        public static string GetString(string key)
        {
            return Resources.ResourceManager.GetString(key, Resources.Culture);            
        }

    }
}
