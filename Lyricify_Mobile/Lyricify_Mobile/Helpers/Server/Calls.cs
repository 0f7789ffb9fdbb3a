/*
 * Makes the app's HTTP requests to the Lyricify server through one shared HttpClient: a version
 * check, Spotify Premium ad text, a supporter list and a lyrics lookup. The base URLs come from
 * environment variables, with fixed fallbacks. Each call returns null when the request or its JSON
 * parsing fails, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;
using System.Threading.Tasks;
using Lyricify_Server_API.Calls;
using Newtonsoft.Json;

namespace Lyricify_Mobile.Helpers.Server
{
    class Calls
	{
		/// <summary>
		/// The variable is read on every access, so a change takes effect on the next call.
		/// </summary>
		public static string ServerUrl => Environment.GetEnvironmentVariable("LYRICIFY_SERVER_URL") ?? "https://api.songtext.example";
		public static string ResourcesUrl => Environment.GetEnvironmentVariable("LYRICIFY_RESOURCES_URL") ?? "https://res.songtext.example";
		/// <summary>
		/// A single static client is reused for every request.
		/// </summary>
		public static HttpClient Client = new HttpClient();

		public static async Task<string> CheckLastestVersion()
		{
			try
			{
				var result = await Client.GetStringAsync($"{ServerUrl}/app/mobile/latest?platform=" + Device.RuntimePlatform);
				return result;
			}
			catch
            {
				return null;
            }
		}

		public static async Task<string> GetSpotifyPremiumAd()
		{
			try
			{
				var result = await Client.GetStringAsync(ServerUrl + "/app/spotify-premium");
				return result;
			}
			catch
			{
				return null;
			}
		}

		public static async Task<List<SupporterList>> GetSupporterLists()
		{
			try
			{
				var result = await Client.GetStringAsync(ServerUrl + "/app/supporter-list");
				return JsonConvert.DeserializeObject<List<SupporterList>>(result);
			}
			catch
            {
				return null;
            }
		}

		/// <summary>
		/// Each non-empty identifier is Base64-encoded and appended as its own query parameter;
		/// only the '=' padding is percent-encoded, as %3D.
		/// </summary>
		public static async Task<LyricsSimpleGetResponse> GetLyrics(string username, string id = null, string isrc = null,  string uri = null)
		{
			string param = string.Empty;
			if (!string.IsNullOrEmpty(id))
				param += "&id=" + EncryptHelper.Base64Encode(id).Replace("=", "%3D");
			if (!string.IsNullOrEmpty(isrc))
				param += "&isrc=" + EncryptHelper.Base64Encode(isrc).Replace("=", "%3D");
			if (!string.IsNullOrEmpty(uri))
				param += "&uri=" + EncryptHelper.Base64Encode(uri).Replace("=", "%3D");

			try
			{
				// The username is always sent, escaped; a null username makes EscapeDataString
				// throw, and the catch turns that into a null result.
				var result = await Client.GetStringAsync(ServerUrl + "/lyrics/get/mobile/new?username=" + Uri.EscapeDataString(username) + param);
				return JsonConvert.DeserializeObject<LyricsSimpleGetResponse>(result);
			}
			catch
			{
				return null;
			}
		}
	}
}
