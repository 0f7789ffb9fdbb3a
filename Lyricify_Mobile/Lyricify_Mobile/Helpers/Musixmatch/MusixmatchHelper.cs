/*
 * Saves the Musixmatch user token to the app's user preferences under "musixmatch_token", and
 * loads it back into MusixmatchApi only when the API holds no token; both methods swallow every
 * exception.
 */
using System.Text;
using Lyricify.Lyrics.Helpers.ProviderHelper;
using Lyricify.Lyrics.Models;
using Lyricify_Mobile.Models;

namespace Lyricify_Mobile.Helpers.Musixmatch
{
    static class MusixmatchHelper
	{
		/// <summary>
		/// Starts as null, so the first StoreToken call writes unless the API token is also null;
		/// LoadStoredToken never updates it.
		/// </summary>
		private static string LastStoredToken { get; set; }

		public static void LoadStoredToken()
		{
            try
			{
				if (string.IsNullOrEmpty(MusixmatchApi.GetUserToken()))
				{
					var storedToken = App.UserPreferences.GetString("musixmatch_token");
					// The literal text "null" counts as no token and is never restored.
					if (!string.IsNullOrEmpty(storedToken) && storedToken != "null")
					{
						MusixmatchApi.SetUserToken(storedToken);
					}
				}
			}
			catch { }
		}

		public static void StoreToken()
		{
			try
			{
				var newToken = MusixmatchApi.GetUserToken();

				// LastStoredToken caches the last written token, so preferences are written only
				// when it changes.
				if (LastStoredToken != newToken)
				{
					App.UserPreferences.SetString("musixmatch_token", newToken);
					LastStoredToken = newToken;
				}
			}
			catch { }
		}
	}
}
