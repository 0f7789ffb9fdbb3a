/*
 * Plain data for a media snapshot: track title, artist and album, duration and position, source
 * package name and play state. An EventArgs wrapper carries one MediaInfo to event handlers.
 */
using System;

namespace Lyricify_Mobile.Models
{
	public class MediaInfo
	{
		public MediaInfo()
		{
		}

		public MediaInfo(string title, string artist, string album, long duration, long position, string packageName, bool isPlaying)
		{
			Title = title;
			Artist = artist;
			Album = album;
			Duration = duration;
			Position = position;
			PackageName = packageName;
			IsPlaying = isPlaying;
		}

		public string Title { get; set; }
		public string Artist { get; set; }
		public string Album { get; set; }

		public long Duration { get; set; }

		public long Position { get; set; }

		public string PackageName { get; set; }

		public bool IsPlaying { get; set; }


	}

	public class MediaInfoEventArgs : EventArgs
	{
		/// <summary>
		/// Set only through the constructor; a null value is accepted.
		/// </summary>
		public MediaInfo MediaInfo { get; private set; }

		public MediaInfoEventArgs(MediaInfo mediaInfo)
		{
			this.MediaInfo = mediaInfo;
		}
	}
}
