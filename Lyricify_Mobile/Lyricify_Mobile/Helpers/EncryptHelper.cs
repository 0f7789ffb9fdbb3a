/*
 * Encodes text as Base64 of its UTF-8 bytes: "hi" gives "aGk=".
 */
using System;
using System.Text;

namespace Lyricify_Mobile.Helpers
{
    static class EncryptHelper
	{
		public static string Base64Encode(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}
	}
}
