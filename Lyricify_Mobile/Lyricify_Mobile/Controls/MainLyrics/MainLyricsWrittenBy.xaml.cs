/*
 * A lyrics-list row that shows a label followed by the writers' names, and animates its opacity,
 * scale and blur whenever State changes. The constructor sizes and styles both text runs from
 * settings and picks the label text and name separator for Chinese and Russian UI cultures. The
 * State setter then drives FadeTo, ScaleTo and MainPage.SetBlurEffect, reading MainPage's shared
 * scroll values and sometimes resetting them.
 */
using System;
using System.Globalization;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;
using Lyricify_Mobile.Helpers;
using Lyricify_for_Spotify;
using static Lyricify_Mobile.Controls.MainLyrics.MainLyricsLine;

namespace Lyricify_Mobile.Controls.MainLyrics
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainLyricsWrittenBy : ContentView
	{
		public Lyrics? Lyrics;

		/// <summary>
		/// Starts as Null so the first assignment of any other state passes the inequality check
		/// and runs its animation.
		/// </summary>
		private LineState lineState = LineState.Null;

		public MainLyricsWrittenBy(string writers)
		{
			InitializeComponent();

			AnchorX = 0;
			AnchorY = 0.5;

			UpdateFontSize();

			if (SettingsHelper.Settings.BoldText)
			{
				RunWrittenBy.SetDynamicResource(Label.FontFamilyProperty, "Font.Apple.Black");
				RunWriters.SetDynamicResource(Label.FontFamilyProperty, "Font.Apple.Bold");
			}

			if (CultureInfo.CurrentUICulture.CompareInfo.Name == "zh" ||
				CultureInfo.CurrentUICulture.CompareInfo.Name == "zh-CN" ||
				CultureInfo.CurrentUICulture.CompareInfo.Name == "zh-SG" ||
				CultureInfo.CurrentUICulture.CompareInfo.Name == "zh-hans")
			{
				RunWrittenBy.Text = "创作者：";

				// Writers arrive joined by ", "; here the separator becomes "、", so "A, B" shows
				// as "A、B".
				writers = writers.Replace(", ", "、");
			}
			else if (CultureInfo.CurrentUICulture.CompareInfo.Name == "zh-TW" ||
				CultureInfo.CurrentUICulture.CompareInfo.Name == "zh-HK" ||
				CultureInfo.CurrentUICulture.CompareInfo.Name == "zh-MO")
			{
				RunWrittenBy.Text = ChineseConvertor.ToTC("创作者：");

				// Converted before the separator swap, so only the names pass through ToTC.
				writers = ChineseConvertor.ToTC(writers).Replace(", ", "、");
			}
			else if (CultureInfo.CurrentUICulture.CompareInfo.Name == "ru" ||
				CultureInfo.CurrentUICulture.CompareInfo.Name == "ru-RU" ||
				CultureInfo.CurrentUICulture.CompareInfo.Name == "ru-MD")
			{
				RunWrittenBy.Text = "Автор: ";
			}

			RunWriters.Text = writers;
		}

		public void UpdateFontSize()
		{
			// Both runs share one size, 21 scaled by the setting; a scale of 1.2 gives 25.2.
			RunWrittenBy.FontSize = 21 * SettingsHelper.Settings.FontSizeScale;
			RunWriters.FontSize = 21 * SettingsHelper.Settings.FontSizeScale;
		}

		public LineState State
		{
			get => lineState;
			set
			{
				// Re-assigning the current state is ignored, so running animations are not
				// restarted.
				if (lineState != value)
				{
					lineState = value;

					switch (lineState)
					{
						case LineState.Played:
							this.FadeTo(0.4, 150, Easing.CubicInOut);
							TextBlockLyrics.TextColor = Color.White;

							if (SettingsHelper.Settings.PullingEffect && MainPage.LastScrollAdditionalLines > 0)
							{
								// Copied before the thread starts so the delay uses the count at
								// this moment; the wait is PullingDelay × lines, e.g. 50 × 3 = 150
								// ms.
								int lines = MainPage.LastScrollAdditionalLines;

								new System.Threading.Thread(() =>
								{
									System.Threading.Thread.Sleep((int)MainPage.PullingDelay * lines);

									// Animations must run on the UI thread, so the sleeping
									// background thread hands the work back to it.
									Device.BeginInvokeOnMainThread(() =>
									{
										this.ScaleTo(1, scrollDuration, MainPage.ScrollEase);
									});
								}).Start();
							}
							else
							{
								this.ScaleTo(1, scrollDuration, MainPage.ScrollEase);
							}

							// Blur is applied only if the last manual scroll was more than 10
							// seconds ago.
							if (DateTime.Now - MainPage.LastManualScrollTime > TimeSpan.FromSeconds(10))
							{
								MainPage.SetBlurEffect(this, MainPage.BlurRadius[2]);
							}
							break;
						case LineState.Playing:
							this.FadeTo(1, 150, Easing.CubicInOut);
							TextBlockLyrics.TextColor = Color.White;
							MainPage.SetBlurEffect(this, MainPage.BlurRadius[0]);

							if (SettingsHelper.Settings.PullingEffect && MainPage.LastScrollAdditionalLines >= 0)
							{
								int lines = MainPage.LastScrollAdditionalLines;
								// Setting -1 makes later pulling checks in both branches fail
								// until MainPage stores a new count.
								MainPage.LastScrollAdditionalLines = -1;

								new System.Threading.Thread(() =>
								{
									// The playing row waits one step longer than played rows
									// (lines + 1), so it is pulled last.
									System.Threading.Thread.Sleep((int)MainPage.PullingDelay * (lines + 1));

									Device.BeginInvokeOnMainThread(() =>
									{
										this.ScaleTo(1.05, scrollDuration, MainPage.ScrollEase);
									});
								}).Start();
							}
							else
							{
								this.ScaleTo(1.05, scrollDuration, MainPage.ScrollEase);
							}
							break;
						case LineState.Prepare:
							this.FadeTo(0.3, scrollDuration, Easing.CubicOut);
							TextBlockLyrics.TextColor = Color.White;
							this.ScaleTo(1, scrollDuration, Easing.CubicOut);
							break;

						default:
							break;
					}
				}
			}
		}

		/// <summary>
		/// Bindable backing store for BlurRadius, defaulting to 0.
		/// </summary>
		public static readonly BindableProperty BlurRadiusProperty = BindableProperty.Create(
			nameof(BlurRadius),
			typeof(float),
			typeof(MainLyricsLine),
			0f
		);

		public float BlurRadius
		{
			get => (float)GetValue(BlurRadiusProperty);
			set => SetValue(BlurRadiusProperty, value);
		}
	}
}
