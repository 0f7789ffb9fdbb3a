/*
 * Loads the lyrics for the current playback item and lays them out on the page. It first asks the
 * Lyricify server, by Spotify id and ISRC or by local-file URI. If that yields nothing, it tries
 * QQ Music, Netease and Musixmatch searches in a fixed order. The result is sorted, reshaped for
 * duets and title lines, optionally converted to Traditional Chinese, and rendered as
 * MainLyricsLine controls in StackLayoutLyrics. The method shares Lyrics, CurrentLine,
 * PlaybackState and timerUpdateLyrics with the rest of MainPage and starts that timer only once
 * the lines exist.
 */
#region

using System;
using System.Linq;
using System.Threading.Tasks;
using Lyricify.Lyrics.Helpers;
using Lyricify.Lyrics.Models;
using Lyricify.Lyrics.Searchers;
using Lyricify.Lyrics.Searchers.Helpers;
using Lyricify_for_Spotify;
using Lyricify_for_Spotify.LyricsHelpers;
using Lyricify_Mobile.Controls.MainLyrics;
using Lyricify_Mobile.Helpers.Musixmatch;
using Lyricify_Server_API.Calls;
using Newtonsoft.Json;
using SpotifyAPI.Web;
using Xamarin.Essentials;
using Xamarin.Forms;
using Timer = System.Timers.Timer;

#endregion

namespace Lyricify_Mobile;

public partial class MainPage
{
    /// <summary>
    /// When isRefresh is true the view is moved to the line already playing; otherwise it scrolls
    /// to the top.
    /// </summary>
    private async Task GetLyrics(bool isRefresh)
    {
        SettingsChanged();
        // Lyrics must start as null because the fallback chain and the failure message below both
        // test for null.
        Lyrics = null;
        StackLayoutLyrics.Children.Clear();
        var isrc = "";

        // Without an "isrc" key the empty string is sent, so the server still gets the track id.
        if (PlaybackItem.ExternalIds.ContainsKey("isrc")) isrc = PlaybackItem.ExternalIds["isrc"];

        LyricsSimpleGetResponse lyricify4Server;
        // Local files have no Spotify id, so only their URI is sent and the id and ISRC are null.
        if (PlaybackItem.IsLocal)
            lyricify4Server = await Helpers.Server.Calls.GetLyrics(UserName, null, null, PlaybackItem.Uri);
        else
            lyricify4Server = await Helpers.Server.Calls.GetLyrics(UserName, PlaybackItem.Id, isrc, null);

        // The property pattern also covers a null server response.
        if (lyricify4Server is { IsInstrumental: true })
        {
            Lyrics = new[]
            {
                new Lyrics
                {
                    StartTime = 0, Text = App.StringResource("String.Message.Lyrics.Instrumental")
                }
            };

            // Both counts are zeroed because the real text was replaced by one placeholder line.
            // When a writer is present, they are later passed to GetDuetViewLyrics.
            lyricify4Server.TitleLines = 0;
            lyricify4Server.EndingLines = 0;
        }
        else if (!string.IsNullOrEmpty(lyricify4Server is { Text: { } } ? lyricify4Server.Text : null))
        {
            // Parsing runs on the thread pool, keeping it off the UI thread.
            Lyrics = await Task.Run(() => Helpers.LyricifyLineHelper.GetLyricsFromRaw(lyricify4Server.Text));
        }

        if (Lyrics == null)
        {
            var track = new SpotifyTrackMetadata()
            {
                Album = PlaybackItem?.Album.Name,
                AlbumArtists = PlaybackItem?.Album.Artists.Select(a => a.Name).ToList(),
                Artists = PlaybackItem?.Artists.Select(a => a.Name).ToList(),
                DurationMs = PlaybackItem?.DurationMs,
                Id = PlaybackItem?.Id,
                Title = PlaybackItem?.Name
            };
            // Order: QQ Music medium, Netease medium, QQ Music low, Netease low, then Musixmatch
            // low. The first result of the expected type wins. If that provider then returns null
            // lyrics, no further provider is tried.
            var search = await SearchHelper.Search(track, Searchers.QQMusic, CompareHelper.MatchType.Medium);
            if (search is QQMusicSearchResult qqMusic)
            {
                Lyrics = await LyricsHelper.GetQQMusicLyrics(qqMusic.Mid);
            }
            else
            {
                search = await SearchHelper.Search(track, Searchers.Netease, CompareHelper.MatchType.Medium);
                if (search is NeteaseSearchResult netease)
                {
                    Lyrics = await LyricsHelper.GetNeteaseLyrics(netease.Id.ToString());
                }
                else
                {
                    search = await SearchHelper.Search(track, Searchers.QQMusic, CompareHelper.MatchType.Low);
                    if (search is QQMusicSearchResult qqMusic2)
                    {
                        Lyrics = await LyricsHelper.GetQQMusicLyrics(qqMusic2.Mid);
                    }
                    else
                    {
                        search = await SearchHelper.Search(track, Searchers.Netease, CompareHelper.MatchType.Low);
                        if (search is NeteaseSearchResult netease2)
                        {
                            Lyrics = await LyricsHelper.GetNeteaseLyrics(netease2.Id.ToString());
                        }
                        else
                        {
                            // The stored Musixmatch token is loaded before this search and stored
                            // afterwards, whether or not a track matched.
                            MusixmatchHelper.LoadStoredToken();
                            search = await SearchHelper.Search(track, Searchers.Musixmatch, CompareHelper.MatchType.Low);
                            if (search is MusixmatchSearchResult musixmatch)
                            {
                                Lyrics = await LyricsHelper.GetMusixmatchLyrics(musixmatch.Id.ToString());
                            }

                            MusixmatchHelper.StoreToken();
                        }
                    }
                }
            }

            // Standardization is applied only to lyrics from the search providers, not to server
            // lyrics.
            Lyrics = LyricsHelper.StandardizeLyricsAsync(Lyrics);
            if (Lyrics is { Length: > 0 } && Lyrics[0].StartTime == 0)
            {
                // Providers mark instrumental tracks with these fixed Chinese texts as a single
                // line at time 0. They are swapped for the localized instrumental message.
                if (Lyrics[0].Text == "纯音乐，请欣赏" ||
                    Lyrics[0].Text == "此歌曲为没有填词的纯音乐，请您欣赏")
                {
                    Lyrics = new Lyrics[]
                    {
                        new()
                        {
                            StartTime = 0, Text = App.StringResource("String.Message.Lyrics.Instrumental")
                        }
                    };
                }
            }
        }
        else
        {
            // For server lyrics, alignment is kept only if at least one line is explicitly
            // right-aligned (false). Example: all lines true or null become all null.
            if (!Lyrics.Any(t => t.AlignmentLeft == false))
            {
                foreach (var lyric in Lyrics) lyric.AlignmentLeft = null;
            }
        }

        // Reached when the server and every search found nothing, so the page shows a failure
        // message instead of staying empty.
        if (Lyrics == null)
            Lyrics = new Lyrics[]
            {
                new()
                {
                    StartTime = 0, Text = App.StringResource("String.Message.Lyrics.FailedToGet")
                }
            };

        var ly = Lyrics.ToList();
        // Lines are ordered by StartTime. List.Sort is not stable, so lines with equal start times
        // may swap.
        ly.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
        Lyrics = ly.ToArray();
        var writer = LyricsHelper.GetWriters();
        int? titleLines = null;
        int? endingLines = null;

        // The server's writer, title-line and ending-line counts are used together only when the
        // writer is non-empty. Otherwise the default writers apply and both counts stay null.
        if (lyricify4Server is { Writer: { } } && !string.IsNullOrEmpty(lyricify4Server.Writer))
        {
            writer = lyricify4Server.Writer;
            titleLines = lyricify4Server.TitleLines;
            endingLines = lyricify4Server.EndingLines;
        }

        // Any exception from duet or title-line processing is swallowed, and the sorted lyrics are
        // kept.
        try
        {
            Lyrics = LyricsHelper.GetLyricsWithoutEmptyLinesAndTitleLines(
                IntelligentHelper.GetDuetViewLyrics(Lyrics, titleLines, endingLines), true, 0, null, true);
        }
        catch
        {
            // ignored
        }

        // The lyrics id is bumped for every load, and CurrentLine -2 clears the playing position
        // before the new lines are built.
        PlaybackState.LyricsId++;
        CurrentLine = -2;
        if (Lyrics != null)
        {
            if (App.TraditionalChinese)
                foreach (var lyric in Lyrics)
                {
                    lyric.Text = ChineseConvertor.ToTC(lyric.Text);
                    if (lyric.Trans != null)
                    {
                        lyric.Trans = ChineseConvertor.ToTC(lyric.Trans);
                    }
                }

            // The children are rebuilt from scratch, so child i corresponds to Lyrics[i]. The
            // refresh branch relies on this when it casts Children[i] to MainLyricsLine.
            StackLayoutLyrics.Children.Clear();

            LastManualScrollTime = DateTime.MinValue;

            foreach (var lyric in Lyrics)
            {
                var lyricUI = new MainLyricsLine(lyric)
                {
                    State = MainLyricsLine.LineState.Prepare
                };
                StackLayoutLyrics.Children.Add(lyricUI);
            }

            // The written-by control is appended after all lines, at index Lyrics.Length.
            if (writer != string.Empty)
            {
                var writtenByUI = new MainLyricsWrittenBy(writer);
                StackLayoutLyrics.Children.Add(writtenByUI);
                writtenByUI.State = MainLyricsLine.LineState.Prepare;
            }

            if (isRefresh)
            {
                // The loop scans backwards for the last line whose StartTime is at most the
                // elapsed time (Environment.TickCount minus PlaybackState.StartTime). Example:
                // start 10000, tick 25000 gives elapsed 15000. With lines at 0, 12000 and 18000,
                // current becomes 1.
                var current = -1;
                for (var i = Lyrics.Length - 1; i >= 0; i--)
                    if (Environment.TickCount - Lyrics[i].StartTime >= PlaybackState.StartTime)
                    {
                        current = i;
                        break;
                    }

                firstAutoScrollFlag = true;
                if (current != -1)
                    try
                    {
                        // The update-timer handler runs once after 100 ms. After another 200 ms
                        // the current line is set and scrolled into view. Failures here are
                        // ignored.
                        await Task.Delay(100);
                        TimerUpdateLyrics_Elapsed(timerUpdateLyrics, null);
                        await Task.Delay(200);
                        CurrentLine = current;
                        ScrollLyricsUpdatePosition(current, false, false);
                    }
                    catch
                    {
                    }
                else
                {
                    // Here playback is before the first line, so every line is reset to Prepare
                    // and blur is graded outward from child 0.
                    for (var i = 0; i < Lyrics.Length; i++)
                        ((MainLyricsLine)StackLayoutLyrics.Children[i]).State =
                            MainLyricsLine.LineState.Prepare;
                    if (current + 1 < StackLayoutLyrics.Children.Count)
                    {
                        // A written-by control at child 0 gets the smallest radius only when the
                        // last line's EndTime is 0. Every other non-playing child at that position
                        // gets the next radius.
                        if (StackLayoutLyrics.Children[current + 1] is MainLyricsWrittenBy &&
                            Lyrics[^1].EndTime == 0)
                            SetBlurEffect(StackLayoutLyrics.Children[current + 1], BlurRadius[0], -1);
                        else if (StackLayoutLyrics.Children[current + 1] is not MainLyricsLine
                                 {
                                     State: MainLyricsLine.LineState.Playing
                                 })
                            SetBlurEffect(StackLayoutLyrics.Children[current + 1], BlurRadius[1], -1);
                    }

                    if (current + 2 < StackLayoutLyrics.Children.Count)
                        if (StackLayoutLyrics.Children[current + 2] is not MainLyricsLine
                            {
                                State: MainLyricsLine.LineState.Playing
                            })
                            SetBlurEffect(StackLayoutLyrics.Children[current + 2], BlurRadius[2], -1);

                    if (current + 3 < StackLayoutLyrics.Children.Count)
                        if (StackLayoutLyrics.Children[current + 3] is not MainLyricsLine
                            {
                                State: MainLyricsLine.LineState.Playing
                            })
                            SetBlurEffect(StackLayoutLyrics.Children[current + 3], BlurRadius[3], -1);

                    if (current + 4 < StackLayoutLyrics.Children.Count)
                        if (StackLayoutLyrics.Children[current + 4] is not MainLyricsLine
                            {
                                State: MainLyricsLine.LineState.Playing
                            })
                            SetBlurEffect(StackLayoutLyrics.Children[current + 4], BlurRadius[4], -1);

                    // Children from current+5 on all share the largest radius, with 0 as the last
                    // argument instead of -1.
                    for (var i = current + 5; i < StackLayoutLyrics.Children.Count; i++)
                        if (StackLayoutLyrics.Children[i] is not MainLyricsLine
                            {
                                State: MainLyricsLine.LineState.Playing
                            })
                            SetBlurEffect(StackLayoutLyrics.Children[i], BlurRadius[4], 0);

                    CurrentLine = current;
                    await ScrollViewScrollTo(0);
                }
            }
            else
            {
                // On a normal load the view simply starts at the top.
                await ScrollViewScrollTo(0);
            }

            // Play
            timerUpdateLyrics.Start();
        }
        else
        {
            // If processing left Lyrics null, the view is emptied and the update timer is not
            // started.
            StackLayoutLyrics.Children.Clear();
        }
    }
}
