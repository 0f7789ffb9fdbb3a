/*
 * Plays three breathing dots over the StartTime–EndTime span of the playback timeline. Start waits
 * half a second on a new thread, works out breath and dot timing from the span, and enables a 50
 * ms timer. Each tick compares the playback position with the span to light the next dot and to
 * switch the grid's scale every half breath. The dots then end with a grow, a shrink and a fade
 * before Stop. The counters are shared between the timer thread and callbacks on the main thread.
 */
using System;
using System.Threading;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Lyricify_Mobile.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppleMusicBreathingDots : ContentView
    {
        public AppleMusicBreathingDots()
        {
            InitializeComponent();
            IsVisible = false;
            timer.Elapsed += Timer_Elapsed;
            timer.Interval = 50;
            GridMain.AnchorX = 0.5d;
            GridMain.AnchorY = 0.5d;
        }

        System.Timers.Timer timer = new System.Timers.Timer();
        public bool IsRunning = false;
        public int StartTime { get; set; }
        public int EndTime { get; set; }

        private int breathCount = 0;
        /// <summary>
        /// Counts half breaths: an odd count expands the grid and an even count contracts it.
        /// </summary>
        private int breathedCount = 0;
        private int breathDuration = 0;
        private int dotLightedCount = 0;
        private int dotLightDuration = 0;

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Playback position in ms, on the same timeline as StartTime and EndTime; for example,
            // TickCount 10000 with playback start 4000 and offset 0 gives 6000.
            var current = Environment.TickCount - (MainPage.PlaybackState.StartTime - MainPage.TimelineOffset);
            if (!MainPage.PlaybackState.IsPlaying) return;
            if ((current - StartTime) < -500 || current > EndTime)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Stop();
                });
            }

            // Dot n lights at StartTime + (n + 0.3) × dotLightDuration, so with 1000 ms the dots
            // light at 300, 1300 and 2300 ms. The count is checked again on the main thread
            // because several ticks can queue callbacks before it goes up.
            if (current > (dotLightedCount * dotLightDuration) + (dotLightDuration * 0.3) + StartTime && dotLightedCount < 3)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (dotLightedCount < 3)
                    {
                        GridMain.Children[dotLightedCount].Opacity = 0.2;
                        GridMain.Children[dotLightedCount++].FadeTo(1, (uint)(dotLightDuration * 0.85));
                    }
                });
            }

            // Half breath n begins at StartTime + n × breathDuration / 2. With 2 breaths of 5500
            // ms this fires at 2750, 5500 and 8250 ms, and the closing branch below fires at
            // 11000.
            if (current > (breathedCount * breathDuration / 2) + StartTime && breathedCount < breathCount * 2)
            {
                breathedCount++;
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (breathedCount % 2 == 1)
                        Scale(1.100);
                    else
                        Scale(0.8);
                });
            }
            else if (current > (breathedCount * breathDuration / 2) + StartTime && breathedCount <= breathCount * 2)
            {
                // Counted on the timer thread too, so the ticks that come while this one sleeps
                // and before the timer stops on the main thread do not close the dots again.
                breathedCount++;
                // The dots grow for 900 ms while the timer stops; the sleeps block this tick so
                // the shrink starts after the growth and Stop runs after the 300 ms fade.
                Device.BeginInvokeOnMainThread(() =>
                {
                    GridMain.ScaleTo(1.130, 900, Easing.CubicOut);
                    timer.Stop();
                    IsRunning = false;
                });
                Thread.Sleep(975);
                Device.BeginInvokeOnMainThread(() =>
                {
                    GridMain.ScaleTo(0.3, 400, Easing.CubicIn);
                    Opacity = 1;
                    GridMain.FadeTo(0, 300);
                });
                Thread.Sleep(300);
                Device.BeginInvokeOnMainThread(() =>
                {
                    Stop();
                });
            }
        }

        /// <summary>
        /// Returns at once. If Stop runs during the 500 ms wait, IsRunning is false and nothing is
        /// shown; otherwise StartTime moves 500 ms later to match the wait.
        /// </summary>
        public void Start()
        {
            IsRunning = true;
            Reset();
            new Thread(new ThreadStart(() =>
            {
                Thread.Sleep(500);
                if (!IsRunning) return;
                StartTime += 500;
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsVisible = true;
                    // 1270 ms of the span is left out of breathing. Adding 0.25 before truncating
                    // rounds up only from a fraction of 0.75: a span of 12270 gives 2 breaths of
                    // 5500 ms and dot steps of 3333 ms, while a span of 3000 gives 0, which is
                    // raised to 1.
                    var d = ((double)EndTime - StartTime - 1270) / 5500;
                    breathCount = (int)(d + 0.25);
                    if (breathCount == 0)
                        breathCount = 1;

                    breathDuration = (int)(((double)EndTime - StartTime - 1270) / breathCount);
                    dotLightDuration = (int)(((double)EndTime - StartTime - 1270) / 3.3);

                    breathedCount++;
                    Scale(1.100);
                    
                    timer.Enabled = true;

                    IsRunning = true;
                });
                Thread.Sleep(100);
                Device.BeginInvokeOnMainThread(() =>
                {
                    GridMain.Opacity = 0;
                    GridMain.FadeTo(1, 1000);
                });
            })).Start();
        }

        private void Scale(double to)
        {
            // On the first half breath the grid jumps from Reset's 0.9 to 0.8. Each animation
            // lasts breathDuration / 2.05, for example 2682 ms for 5500, so it ends just before
            // the next half breath.
            if (breathedCount == 1)
            {
                GridMain.Scale = 0.8;
            }
            GridMain.ScaleTo(to, (uint)(breathDuration / 2.05), Easing.SinInOut);
        }

        /// <summary>
        /// Leaves opacity and scale as they are; Start restores them through Reset.
        /// </summary>
        public void Stop()
        {
            timer.Enabled = false;
            IsRunning = false;
            
            IsVisible = false;
            breathCount = 0;
            breathedCount = 0;
            breathDuration = 0;
            dotLightedCount = 0;
            dotLightDuration = 0;
        }

        public void Reset()
        {
            IsVisible = false;
            breathCount = 0;
            breathedCount = 0;
            breathDuration = 0;
            dotLightedCount = 0;
            dotLightDuration = 0;
            TextBlock1.Opacity = 0.2;
            TextBlock2.Opacity = 0.2;
            TextBlock3.Opacity = 0.2;
            GridMain.Opacity = 0;
            GridMain.Scale = 0.9;
        }
    }
}
