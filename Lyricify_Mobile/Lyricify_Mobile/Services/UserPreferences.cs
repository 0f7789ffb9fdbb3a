using Xamarin.Forms;

namespace Lyricify_Mobile.Services
{
    /// <summary>
    /// String preferences kept in the application's properties and saved on every change.
    /// </summary>
    public class UserPreferences
    {
        public string GetString(string key)
        {
            return Application.Current.Properties.TryGetValue(key, out var value) ? value as string : null;
        }

        public void SetString(string key, string value)
        {
            Application.Current.Properties[key] = value;
            Application.Current.SavePropertiesAsync();
        }

        public void DeleteString(string key)
        {
            Application.Current.Properties.Remove(key);
            Application.Current.SavePropertiesAsync();
        }
    }
}
