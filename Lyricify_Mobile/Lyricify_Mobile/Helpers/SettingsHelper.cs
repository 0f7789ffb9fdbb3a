/*
 * Keeps all app settings as one Settings object, serialized as JSON under the "Settings" key.
 * LoadSettings reads that key. When the key is empty, it moves values over from older separate
 * preference keys, keeps the defaults for any that are missing, and saves the result as JSON.
 * Reads, writes and removals go through Xamarin.Essentials Preferences and fall back to
 * App.UserPreferences when Essentials reports that it is not implemented.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lyricify_Mobile.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace Lyricify_Mobile.Helpers
{
	/// <summary>
	/// 用于应用配置的存取的类
	/// </summary>
	static class SettingsHelper
	{
		/// <summary>
		/// Holds the defaults until LoadSettings runs.
		/// </summary>
		public static Settings Settings { get; set; } = new Settings();

		public static void LoadSettings()
		{
            // A stored value other than "true", in any letter case, reads as false: for example,
            // "False" or "1"; a missing or empty value keeps the default.
            static bool GetOldSettings_Bool(string key, bool defaultValue)
            {
				var result = App.UserPreferences.GetString(key);
                if (string.IsNullOrEmpty(result))
                {
					return defaultValue;
				}
                else
                {
					return result.ToLower() == "true";
				}
			}

			static string GetOldSettings_String(string key, string defaultValue)
			{
				var result = App.UserPreferences.GetString(key);
				if (string.IsNullOrEmpty(result))
				{
					return defaultValue;
				}
				else
				{
					return result;
				}
			}

			var settingsString = GetSettings("Settings");
			if (string.IsNullOrEmpty(settingsString))
			{
				Settings.ChineseTranslation = GetOldSettings_Bool("translation", Settings.ChineseTranslation);
				Settings.BoldText = GetOldSettings_Bool("bold_text", Settings.BoldText);
				Settings.PullingEffect = GetOldSettings_Bool("pulling_effect", Settings.PullingEffect);
				Settings.ExplicitLyrics = GetOldSettings_Bool("explicit_lyrics", Settings.ExplicitLyrics);
				Settings.RefreshToken = GetOldSettings_String("refresh_token", Settings.RefreshToken);
				Settings.CustomClientId = GetOldSettings_String("custom_client_id", Settings.CustomClientId);
				Settings.CustomClientSecret = GetOldSettings_String("custom_client_secret", Settings.CustomClientSecret);
				// Saving at once means later loads take the JSON path and skip the old keys.
				SaveSettings();
			}
			else
			{
				// The deserialized object replaces the static instance, so code that still holds
				// the previous Settings object sees stale values.
				Settings = JsonConvert.DeserializeObject<Settings>(settingsString);
			}
		}

		public static void SaveSettings()
		{
			var str = JsonConvert.SerializeObject(Settings);
			SetSettings("Settings", str);
		}

		public static void RemoveSettings()
		{
			RemoveSettings("Settings");
		}

		private static string GetSettings(string key)
		{
			try
			{
				// A missing key returns an empty string, which LoadSettings treats as no saved
				// settings.
				return Preferences.Get(key, string.Empty);
			}
			catch (NotImplementedInReferenceAssemblyException)
			{
				return App.UserPreferences.GetString(key);
			}
		}

		private static void SetSettings(string key, string value)
		{
			try
			{
				Preferences.Set(key, value);
			}
			catch (NotImplementedInReferenceAssemblyException)
			{
				App.UserPreferences.SetString(key, value);
			}
		}

		private static void RemoveSettings(string key)
		{
			try
			{
				Preferences.Remove(key);

			}
			catch (NotImplementedInReferenceAssemblyException)
			{
				App.UserPreferences.DeleteString(key);
			}
		}
	}

	/// <summary>
	/// These defaults apply on a fresh install; BlurEffect and the two scale values have no old
	/// keys, so the migration always leaves them at their defaults.
	/// </summary>
	public class Settings
	{
		public string RefreshToken { get; set; }

		public string CustomClientId { get; set; }

		public string CustomClientSecret { get; set; }
		public bool ChineseTranslation { get; set; } = true;

		public bool PullingEffect { get; set; } = true;

		public bool BlurEffect { get; set; } = true;

		public double BlurRadiusScale { get; set; } = 1;

		public double FontSizeScale { get; set; } = 1;

		public bool BoldText { get; set; } = false;

		public bool ExplicitLyrics { get; set; } = false;
	}
}
