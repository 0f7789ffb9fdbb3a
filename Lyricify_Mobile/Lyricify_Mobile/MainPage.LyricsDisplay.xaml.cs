/*
 * Drives the main page's lyrics view from a timer. Each tick works out which lyric line the
 * playback position falls in. On the UI thread it then sets each line's Playing or Played state,
 * starts the breathing-dots animation across gaps longer than five seconds, and scrolls.
 * ScrollLyricsUpdatePosition picks the target Y, hands it to ScrollToWithAnimation, and blurs
 * neighbouring lines in tiers by their distance from the current one. CurrentLine, isFirstScroll,
 * firstAutoScrollFlag and LastManualScrollTime are shared between these methods. A manual scroll
 * in the last five seconds holds back auto-scrolling unless the target line is still in view.
 */
using System;
using Xamarin.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.Timers;
using SpotifyAPI.Web;
using Lyricify_for_Spotify;
using Lyricify_Mobile.Controls.MainLyrics;
using Lyricify_Mobile.Helpers;

namespace Lyricify_Mobile
{
	public partial class MainPage : ContentPage
    {
		/// <summary>
		/// Runs on each timer tick, and GridLyrics_SizeChanged also calls it directly with null
		/// event args. It does nothing while playback is paused, and any exception, on this thread
		/// or inside the UI callback, is swallowed.
		/// </summary>
		private void TimerUpdateLyrics_Elapsed(object sender, ElapsedEventArgs e)
        {
			
			if (!PlaybackState.IsPlaying)
				return;
			try
			{
				// Playback position in milliseconds: ticks elapsed since PlaybackState.StartTime,
				// shifted by TimelineOffset.
				int currentTime = Environment.TickCount - PlaybackState.StartTime + TimelineOffset;
				int line = -1;
				int possibleLine = -1;
				// Scans backwards so that, within a run of overlapping lines that have started,
				// line ends on the earliest one. For example, with A at 0–3000, B at 2500–5000 and
				// currentTime 2800, B sets line to 1, A's end (3000) is not before 2800 so the
				// scan goes on, and A sets line to 0. If no line has started yet, line stays -1.
				for (int i = Lyrics.Length - 1; i >= 0; i--)
				{
					if (currentTime >= Lyrics[i].StartTime)
					{
						line = i;
						if (possibleLine == -1)
							possibleLine = i;
						if (i <= 0 || currentTime > Lyrics[i - 1].EndTime)
						{
							break;
						}
					}
				}
				// Once the last line has a known end and it has passed, line becomes
				// Lyrics.Length, which further down marks the written-by footer as Playing.
				if (line == Lyrics.Length - 1 && Lyrics[line].EndTime != 0 && currentTime >= Lyrics[line].EndTime)
				{
					line += 1;
				}
				// line and currentTime are captured here, so the UI work uses the position
				// measured on the timer thread.
				Device.BeginInvokeOnMainThread(async () =>
				{
					try
					{
						LastScrollAdditionalLines = -1;
						// The position is now before the first lyric but a line was current
						// before, as after a seek back. Every line is marked Played and the view
						// returns to the top.
						if (line == -1 && CurrentLine != -1)
						{
							for (int i = 0; i < Lyrics.Length; i++)
							{
								((MainLyricsLine)StackLayoutLyrics.Children[i]).State = MainLyricsLine.LineState.Played;
							}
							CurrentLine = line;
							await ScrollViewScrollTo(0);
						}
						else if (line >= 0)
						{
							// Stored so other code can read how many extra lines the current line
							// spans.
							LastScrollAdditionalLines = GetCurrentAdditionalLines(line);
							// A line is Playing when currentTime is after its start and at or
							// before its end, or when its end is 0. A line leaving Playing becomes
							// Played. If the next line starts more than 5000 ms after it ends,
							// breathing dots fill the gap, provided the dots are not already
							// running and either no manual scroll happened in the last five
							// seconds or the next line is visible.
							for (int i = 0; i < Lyrics.Length; i++)
							{
								if ((currentTime > Lyrics[i].StartTime && (currentTime <= Lyrics[i].EndTime || Lyrics[i].EndTime == 0)))
								{ ((MainLyricsLine)StackLayoutLyrics.Children[i]).State = MainLyricsLine.LineState.Playing; }
								else if (((MainLyricsLine)StackLayoutLyrics.Children[i]).State == MainLyricsLine.LineState.Playing)
								{
									((MainLyricsLine)StackLayoutLyrics.Children[i]).State = MainLyricsLine.LineState.Played;
									if ((((DateTime.Now - LastManualScrollTime) >= TimeSpan.FromSeconds(5)) || (IsLyricsLineInView((MainLyricsLine)StackLayoutLyrics.Children[line + 1])))
										&& (Lyrics.Length > i + 1 && (Lyrics[i + 1].StartTime - Lyrics[i].EndTime > 5000) && !BreathingDots.IsRunning))
									{
										// The dots span from the end of line i to the next line's
										// start plus PullingDelay.
										BreathingDots.StartTime = Lyrics[i].EndTime;
										BreathingDots.EndTime = Lyrics[i + 1].StartTime + (int)PullingDelay;
										BreathingDots.Margin = new Thickness(34, 69 + CurrentLinePositionOffset, 0, 0);
										BreathingDots.Start();
										// Same target formula as ScrollLyricsUpdatePosition, with
										// DotHeight subtracted to leave room for the dots above
										// line+1.
										double ToPosition = ((MainLyricsLine)StackLayoutLyrics.Children[line + 1]).Y - 54 - DotHeight - CurrentLinePositionOffset;
										ScrollToWithAnimation(ToPosition, ScrollDuration, line + 1, line + 1, true);
										if (i - 1 >= 0)
											SetBlurEffect(StackLayoutLyrics.Children[i - 1], BlurRadius[2]);
										if (i - 2 >= 0)
											SetBlurEffect(StackLayoutLyrics.Children[i - 2], BlurRadius[3]);
									}
								}
								else if (!BreathingDots.IsRunning && line == i && Device.RuntimePlatform == Device.iOS && DateTime.Now - LastManualScrollTime >= TimeSpan.FromSeconds(5) && Lyrics.Length > i + 1 && Lyrics[i + 1].StartTime - Lyrics[i].EndTime > 5000 && Lyrics[i + 1].StartTime - currentTime > 5000 && !BreathingDots.IsRunning) // do iOS idle animations
								{
									// iOS only: while line i is still current and more than five
									// seconds remain before a far-off next line, the dots start
									// early instead of waiting for line i to finish.
									BreathingDots.StartTime = Lyrics[i].EndTime;
									BreathingDots.EndTime = Lyrics[i + 1].StartTime + (int)PullingDelay;
									BreathingDots.Margin = new Thickness(34, 69 + CurrentLinePositionOffset, 0, 0);
									BreathingDots.Start();
									double ToPosition = ((MainLyricsLine)StackLayoutLyrics.Children[line + 1]).Y - 54 - DotHeight - CurrentLinePositionOffset;
									ScrollToWithAnimation(ToPosition, ScrollDuration, line + 1, line + 1, true);
									if (i - 1 >= 0)
										SetBlurEffect(StackLayoutLyrics.Children[i - 1], BlurRadius[2]);
									if (i - 2 >= 0)
										SetBlurEffect(StackLayoutLyrics.Children[i - 2], BlurRadius[3]);
								}
							}
							// The last child may be a MainLyricsWrittenBy footer. It plays only
							// once the last lyric has ended (line equals Lyrics.Length) and is
							// Played otherwise.
							if (StackLayoutLyrics.Children[StackLayoutLyrics.Children.Count - 1] is MainLyricsWrittenBy written)
							{
								if (line == Lyrics.Length)
								{
									if (written.State != MainLyricsLine.LineState.Playing)
										written.State = MainLyricsLine.LineState.Playing;
								}
								else
								{
									written.State = MainLyricsLine.LineState.Played;
								}
							}

							// The current line is unchanged, so the state updates above are enough
							// and no scroll is needed.
							if (line == CurrentLine && CurrentLine != -1)
							{ return; }

							// Until the first real scroll, CurrentLine is left for
							// ScrollLyricsUpdatePosition to set when it actually moves.
							if (!isFirstScroll)
								CurrentLine = line;

							// Auto-scrolls only if the user has not scrolled by hand for five
							// seconds or the new line is still on screen.
							if ((DateTime.Now - LastManualScrollTime) >= TimeSpan.FromSeconds(5) || IsLyricsLineInView((MainLyricsLine)StackLayoutLyrics.Children[line]))
							{
								ScrollLyricsUpdatePosition(line, true, false);
							}
						}
						else
						{
							// Reached when line and CurrentLine are both -1, before the first
							// lyric. Clearing the flag keeps the scroll below animated instead of
							// a jump.
							firstAutoScrollFlag = false;
							if ((line == CurrentLine && BreathingDots.IsRunning)
								|| ((DateTime.Now - LastManualScrollTime) <= TimeSpan.FromSeconds(5) && !IsLyricsLineInView((MainLyricsLine)StackLayoutLyrics.Children[0])))
							{ return; }
							((MainLyricsLine)StackLayoutLyrics.Children[0]).State = MainLyricsLine.LineState.Played;
							if ((Lyrics[0].StartTime - (Environment.TickCount - PlaybackState.StartTime + TimelineOffset)) > 5000)
							{
								BreathingDots.StartTime = Environment.TickCount - PlaybackState.StartTime + TimelineOffset;
								BreathingDots.EndTime = Lyrics[0].StartTime + (int)PullingDelay;
								BreathingDots.Margin = new Thickness(34, 69 + CurrentLinePositionOffset, 0, 0);
								BreathingDots.Start();
								ScrollLyricsUpdatePosition(-1, true, true);
							}
							CurrentLine = line;
						}
					}
					catch
					{
					}
				});
			}
			catch { }
		}

		/// <summary>
		/// Overlap test of the element's vertical span against the visible window, in
		/// StackLayoutLyrics coordinates (ScrollY minus the layout's top margin). Partial
		/// visibility counts as in view, and any exception gives false.
		/// </summary>
		public bool IsLyricsLineInView(ContentView uIElement)
		{
			try
			{
				double currentTop = ScrollViewLyrics.ScrollY - StackLayoutLyrics.Margin.Top;
				double viewHeight = GridLyrics.Height;

				double elementTop = uIElement.Y;
				double elementBottom = elementTop + uIElement.Height;

				if (elementBottom >= currentTop && elementTop <= currentTop + viewHeight)
				{
					return true;
				}

				return false;
			}
			catch { return false; }
		}

		double DotHeight { get => dotHeight; }
		/// <summary>
		/// A requested line of -1 means before the first lyric: the view scrolls to line 0, and blur
		/// is then applied as if line -1 were current.
		/// </summary>
		private void ScrollLyricsUpdatePosition(int requestedLine, bool IsScrollAnimationEnabled = true, bool IsAddBreathingDotsOffset = false)
		{
			// The first call after the flag is set jumps to the position instead of animating.
			if (firstAutoScrollFlag)
			{
				firstAutoScrollFlag = false;
				IsScrollAnimationEnabled = false;
			}
			bool breathingDotIsRunning = BreathingDots.IsRunning;
			int actualLine = requestedLine;
			if (requestedLine == -1) actualLine = 0;
			if (StackLayoutLyrics.Children.Count == 0) { return; }
			if (StackLayoutLyrics.Children.Count <= actualLine) { return; }
			double Y = ((ContentView)StackLayoutLyrics.Children[actualLine]).Y;
			if (breathingDotIsRunning && actualLine > 0 && actualLine + 1 < StackLayoutLyrics.Children.Count)
				Y = ((MainLyricsLine)StackLayoutLyrics.Children[actualLine + 1]).Y;

			if (((ContentView)StackLayoutLyrics.Children[actualLine]).IsVisible)
			{
				// On the first scroll, a Y of 0 for any line other than 0 or -1 returns early with
				// isFirstScroll still true, so a later call tries again.
				if (Y == 0 && isFirstScroll && requestedLine != 0 && requestedLine != -1)
					return;
				CurrentLine = actualLine;
				isFirstScroll = false;
				// Fixed offset of 54 plus CurrentLinePositionOffset, and DotHeight as well when
				// dots are shown or requested.
				double ToPosition = Y - 54 - CurrentLinePositionOffset;
				if (breathingDotIsRunning || IsAddBreathingDotsOffset)
					ToPosition -= DotHeight;
				try
				{
					// After a gap of more than 5000 ms, every line above slides back to zero
					// translation, undoing the dot offset set by ScrollToWithAnimation.
					if (actualLine >= 1 && Lyrics[actualLine].StartTime - Lyrics[actualLine - 1].EndTime > 5000)
					{
						for (int i = 1; actualLine - i >= 0; i++)
						{
							TranslateTo((ContentView)StackLayoutLyrics.Children[actualLine - i], 0, 0, ScrollDuration, ScrollEase);
						}

					}
				}
				catch
				{ }
				// An animated scroll respects the manual-scroll guard, but a non-animated jump
				// always happens.
				if (IsScrollAnimationEnabled)
				{
					if ((DateTime.Now - LastManualScrollTime) >= TimeSpan.FromSeconds(5) || IsLyricsLineInView((MainLyricsLine)StackLayoutLyrics.Children[actualLine]))
						ScrollToWithAnimation(ToPosition, ScrollDuration, actualLine, requestedLine);
				}
				else
					ScrollViewScrollTo(ToPosition);

				if (requestedLine == -1)
					actualLine--;

				// Lines below get BlurRadius[1] to [4] by distance, skipping any that are Playing.
				// The footer directly below the last lyric gets BlurRadius[0] when the last lyric
				// has no end time.
				if (actualLine + 1 < StackLayoutLyrics.Children.Count)
				{
					if (StackLayoutLyrics.Children[actualLine + 1] is MainLyricsWrittenBy && Lyrics[Lyrics.Length - 1].EndTime == 0)
					{
						SetBlurEffect(StackLayoutLyrics.Children[actualLine + 1], BlurRadius[0]);
					}
					else if (StackLayoutLyrics.Children[actualLine + 1] is not MainLyricsLine line || line.State != MainLyricsLine.LineState.Playing)
					{
						SetBlurEffect(StackLayoutLyrics.Children[actualLine + 1], BlurRadius[1]);
					}
				}
				if (actualLine + 2 < StackLayoutLyrics.Children.Count)
				{
					if (StackLayoutLyrics.Children[actualLine + 2] is not MainLyricsLine line || line.State != MainLyricsLine.LineState.Playing)
					{
						SetBlurEffect(StackLayoutLyrics.Children[actualLine + 2], BlurRadius[2]);
					}
				}
				if (actualLine + 3 < StackLayoutLyrics.Children.Count)
				{
					if (StackLayoutLyrics.Children[actualLine + 3] is not MainLyricsLine line || line.State != MainLyricsLine.LineState.Playing)
					{
						SetBlurEffect(StackLayoutLyrics.Children[actualLine + 3], BlurRadius[3]);
					}
				}
				if (actualLine + 4 < StackLayoutLyrics.Children.Count)
				{
					if (StackLayoutLyrics.Children[actualLine + 4] is not MainLyricsLine line || line.State != MainLyricsLine.LineState.Playing)
					{
						SetBlurEffect(StackLayoutLyrics.Children[actualLine + 4], BlurRadius[4]);
					}
				}
				for (int i = actualLine + 5; i < StackLayoutLyrics.Children.Count; i++)
				{
					if (StackLayoutLyrics.Children[i] is not MainLyricsLine line || line.State != MainLyricsLine.LineState.Playing)
						SetBlurEffect(StackLayoutLyrics.Children[i], BlurRadius[4], 0);
				}
				// Lines above use BlurRadius[2] and [3]; from three lines up, BlurRadius[4] is set
				// with no animation.
				if (actualLine - 1 >= 0)
					SetBlurEffect(StackLayoutLyrics.Children[actualLine - 1], BlurRadius[2]);

				if (actualLine - 2 >= 0)
					SetBlurEffect(StackLayoutLyrics.Children[actualLine - 2], BlurRadius[3]);
				for (int i = actualLine - 3; i >= 0; i--)
					SetBlurEffect(StackLayoutLyrics.Children[i], BlurRadius[4], 0); // Clear Blur
			}
		}

		/// <summary>
		/// With blur turned off in settings, radius 0 is applied at once. Otherwise the radius is
		/// scaled by 0.8 × BlurRadiusScale (radius 5 at scale 1 gives 4), a duration of -1 becomes
		/// MainLyricsLine.BlurAnimationDuration, and 0 or less sets the radius without animation.
		/// Items of any other type are ignored.
		/// </summary>
		public static void SetBlurEffect(object item, float radius, int duration = -1)
		{
			if (!SettingsHelper.Settings.BlurEffect)
			{
				radius = 0f;
				duration = 0;
			}
			else
			{
				radius *= (float)(0.8 * SettingsHelper.Settings.BlurRadiusScale);
				if (duration == -1)
					duration = MainLyricsLine.BlurAnimationDuration;
			}

			if (item is MainLyricsLine line)
			{
				// Add Animation
				if (duration <= 0)
				{
					line.BlurRadius = radius;
					return;
				}

				// Animates from the line's current radius at a 16 ms rate under the name
				// "BlurAnimation".
				new Animation(
					(value) => line.BlurRadius = (float)value,
					line.BlurRadius,
					radius,
					null,
					null)
				.Commit(line, "BlurAnimation", 16, (uint)duration, Easing.Linear, null, null);
			}
			else if (item is MainLyricsWrittenBy line1)
			{
				// Add Animation

				if (duration <= 0)
				{
					line1.BlurRadius = radius;
					return;
				}

				new Animation(
					(value) => line1.BlurRadius = (float)value,
					line1.BlurRadius,
					radius,
					null,
					null)
				.Commit(line1, "BlurAnimation", 16, (uint)duration, Easing.Linear, null, null);
			}
		}

		/// <summary>
		/// Setting LastManualScrollTime to MinValue makes every later five-second manual-scroll
		/// check pass. The pulling path runs only when PullingEffect is on and time is above zero.
		/// </summary>
		public async void ScrollToWithAnimation(double to, uint time = 580, int line = -1, int requestedLine = -1, bool isbreathingDot = false)
		{
			LastManualScrollTime = DateTime.MinValue;
			if (SettingsHelper.Settings.PullingEffect && time > 0)
			{
				bool pullingEnabled = true;
				int pullingTime = (int)time;
				if (line == -1 || requestedLine == -1 || !SettingsHelper.Settings.PullingEffect)
					pullingEnabled = false;

				double nowScroll = ScrollViewPositionY;
				double mainLyricsHeight = GridLyrics.Height;

				// Calculate DelayTime
				int additionalLines = GetCurrentAdditionalLines(line);
				int lastPulledLine = line + 1;
				if (Math.Abs(to - nowScroll) > 10 && requestedLine != -1)
				{
					while (lastPulledLine < StackLayoutLyrics.Children.Count)
					{
						if (StackLayoutLyrics.Children[lastPulledLine] is not ContentView lineView)
							break;
						if (lineView.Y - mainLyricsHeight - StackLayoutLyrics.Margin.Top - 100 > to)
							break;
						lastPulledLine++;
					}
					pullingTime = (int)(time + PullingDelay * (lastPulledLine - line + 1));
				}

				// Shortens the animation when the next line comes sooner than pullingTime + 250.
				// If lines overlap, the span runs to line+2. For example, a span of 600 with
				// pullingTime 780 gives t = 600/1130 ≈ 0.53, so time 580 becomes 307.
				double t = 1;
				if (line < Lyrics.Length - 1)
				{
					int lineTimeLength = Lyrics[line + 1].StartTime - Lyrics[line].StartTime;
					if (line < Lyrics.Length - 2 && (Lyrics[line + 1].StartTime < Lyrics[line].EndTime))
					{
						if (line >= Lyrics.Length - 3 || Lyrics[line + 2].EndTime >= Lyrics[line + 1].StartTime)
						{
							lineTimeLength = Lyrics[line + 2].StartTime - Lyrics[line].StartTime;
						}
 
					}
					if (lineTimeLength > 0 && lineTimeLength < pullingTime + 250)
					{
						t = (double)lineTimeLength / (double)(pullingTime + 350);
					}
				}
				time = (uint)(time * t);
				int PullingDelayTime = (int)(PullingDelay * t);

				double nowScrollPositionY = ScrollViewPositionY;
				double scrollLength = to - nowScrollPositionY;
				// Shifts under 2 px are too small to pull.
				if (Math.Abs(scrollLength) < 2)
				{
					pullingEnabled = false;
				}

				// The scroll is applied first. Lines are then offset by scrollLength so they
				// appear to stay put, and each one is animated back to zero.
				await ScrollViewScrollTo(to); // Scroll LyricsView
				// With dots, up to three lines above slide from their old spot to -DotHeight over
				// 500 ms.
				for (int i = 1; isbreathingDot && line - i >= 0 && i <= 3; i++) // Other line
				{
					((MainLyricsLine)StackLayoutLyrics.Children[line - i]).TranslationY += scrollLength;
					TranslateTo(
						(MainLyricsLine)StackLayoutLyrics.Children[line - i],
						0,
						-DotHeight,
						500,
						Easing.CubicOut);
				}

				// The range starts 2 + additionalLines above line (or at line when dots are shown)
				// and ends at lastPulledLine.
				if (pullingEnabled)
				{
					// Prepare
					for (int i = Math.Max(0, line - (isbreathingDot ? 0 : (2 + additionalLines))); i <= lastPulledLine && i < StackLayoutLyrics.Children.Count; i++)
					{
						ContentView item = (ContentView)StackLayoutLyrics.Children[i];
						item.TranslationY += scrollLength;
					}
					// Delay
					if (isbreathingDot)
						await Task.Delay(PullingDelayTime);
					// Animation
					for (int i = Math.Max(0, line - (isbreathingDot ? 0 : (2 + additionalLines))); i <= lastPulledLine && i < StackLayoutLyrics.Children.Count; i++)
					{
						TranslateTo(
						(ContentView)StackLayoutLyrics.Children[i],
						0,
						0,
						time,
						ScrollEase);
						// If the range is not clamped at 0, its first line gets no delay and
						// starts together with the next. Each later line waits PullingDelayTime,
						// which gives the staggered pull.
						if (i - line + 1 >= -additionalLines)
							await Task.Delay(PullingDelayTime);
					}
				}
			}
			else
			{
				// Without pulling, the scroll view itself is animated with ScrollEase at an 8 ms
				// rate.
				new Animation((t) =>
				{
					ScrollViewScrollTo(t);
				}, ScrollViewPositionY, to).Commit(this, "Scroll", 8, time, ScrollEase, null, null);
				for (int i = 1; isbreathingDot && line - i >= 0 && i <= 3; i++) // 其他行
				{
					((MainLyricsLine)StackLayoutLyrics.Children[line - i]).TranslationY = 0;
					((MainLyricsLine)StackLayoutLyrics.Children[line - i]).TranslateTo(
						0,
						-DotHeight,
						500,
						Easing.CubicOut);
				}
			}
		}

		/// <summary>
		/// Custom TranslateTo that animates at an 8 ms rate. It holds the view only weakly, so the
		/// animation does not keep a removed view alive. The task completes with the finished
		/// callback's flag, which is true when the animation was cancelled.
		/// </summary>
		public static Task<bool> TranslateTo(VisualElement view, double x, double y, uint length = 250, Easing easing = null)
		{
			if (view == null)
				throw new ArgumentNullException("view");

			easing = easing ?? Easing.Linear;
			var tcs = new TaskCompletionSource<bool>();

			var weakView = new WeakReference<VisualElement>(view);
			Action<double> xUpdate = (f) =>
			{
				if (weakView.TryGetTarget(out var v))
					v.TranslationX = f;
			};
			Action<double> yUpdate = (f) =>
			{
				if (weakView.TryGetTarget(out var v))
					v.TranslationY = f;
			};

			Animation translateXAnimation = new Animation(xUpdate, view.TranslationX, x, easing);
			Animation translateYAnimation = new Animation(yUpdate, view.TranslationY, y, easing);

			Animation animation = new Animation();
			animation.Add(0, 1, translateXAnimation);
			animation.Add(0, 1, translateYAnimation);

			animation.Commit(
				view,
				"TranslateTo",
				8,
				length,
				null,
				(v, c) => tcs.SetResult(c));

			return tcs.Task;
		}

		/// <summary>
		/// Custom scroll curve. Below a it is a scaled power curve, and above it the normalised G.
		/// a, m, k and n are the curve's constants, declared with the fields of MainPage.
		/// </summary>
		protected static double F(double x)
        {
			if (x >= 0 && x <= a)
				return (Math.Pow(x / a, m) * k) / G(1);
			else
				return (G(x) / G(1));
		}
		
		protected static double G(double x)
        {
			return 1 - Math.Pow((1 - x) * 3 / 4 / 0.118 + 0.25, n) * 0.16400000000000003;
		}

		/// <summary>
		/// Mirrors F about the point (0.5, 0.5), turning it into the curve used by ScrollEase.
		/// </summary>
		public static double GetPosByTime(double x)
        {
			return (1 - F(1 - x));
        }

		/// <summary>
		/// Normalised exponential ease with base 2.718 and rate -4.2. Both numerator and
		/// denominator vanish at their ends, so it returns exactly 0 at t = 0 and 1 at t = 1.
		/// </summary>
		public static double ExponentialEase(double t)
        {
			double k = -4.2;
			return (Math.Pow(2.718, k * t) - 1) / (Math.Pow(2.718, k) - 1);
		}

		public static double ScrollEasing(double t)
		{
			return GetPosByTime(t);
		}

		public static Easing ScrollEase
		{
			get
			{
				// A new Easing is created on each read.
				return new Easing(ScrollEasing);
			}
		}

		/// <summary>
		/// The top margin follows the status bar height minus 30, floored at 0. A height of 0 gets
		/// a fixed platform margin, and a negative height changes nothing. Bottom padding is based
		/// on the viewport height.
		/// </summary>
		private async void GridLyrics_SizeChanged(object sender, EventArgs e)
		{
			IStatusBarHeightService statusBar = DependencyService.Get<IStatusBarHeightService>();
			if (statusBar != null)
			{
				float statusBarHeight = statusBar.GetStatusBarHeight();
				if (statusBarHeight > 0)
				{
					GridLyricsInside.Margin = new Thickness(GridLyricsInside.Margin.Left, Math.Max(statusBarHeight - 30, 0), GridLyricsInside.Margin.Right, 0);
				}
				else if (statusBarHeight == 0)
				{
					GridLyricsInside.Margin = new Thickness(GridLyricsInside.Margin.Left, Device.RuntimePlatform == Device.iOS ? -20 : -5, GridLyricsInside.Margin.Right, 0);
				}
			}

			StackLayoutLyrics.Padding = new Thickness(10, 120, 10, GridLyrics.Height - 80);

			try {
				// Re-runs a tick for the new size, waits 200 ms, then jumps without animation to
				// CurrentLine.
				TimerUpdateLyrics_Elapsed(timerUpdateLyrics, null);
				await Task.Delay(200);
				ScrollLyricsUpdatePosition(CurrentLine, false);
			}
			catch { }
		}

		/// <summary>
		/// Places the welcome frame below the status bar with at least 10 of top margin, pads the
		/// login grid by the bar height, then updates the lyrics layout margin.
		/// </summary>
		private void StackLayoutMain_SizeChanged(object sender, EventArgs e)
		{
			IStatusBarHeightService statusBar = DependencyService.Get<IStatusBarHeightService>();
			if (statusBar != null) {
				float statusBarHeight = statusBar.GetStatusBarHeight();
				if (statusBarHeight > 0)
				{
					WelcomeFrame.Margin = new Thickness(0, Math.Max(statusBarHeight - 10, 10), 0, -10);
				}
				else if (statusBarHeight == 0)
				{
					WelcomeFrame.Margin = new Thickness(0, 10, 0, -10);
				}
				GridWebViewLogin.Padding = new Thickness(0, statusBarHeight, 0, 0);
			}
			UpdateLyricsLayoutMargin();
		}
    }
}
