using System.Threading.Tasks;
using Lyricify_Mobile.Controls.MainLyrics;
using Lyricify_Mobile.Helpers;

namespace Lyricify_Mobile;

public partial class MainPage
{
    /// <summary>
    /// The font size scale the shown lines were last sized with, so they are only resized again
    /// when the scale has changed.
    /// </summary>
    private double appliedFontSizeScale = SettingsHelper.Settings.FontSizeScale;

    /// <summary>
    /// Applies the settings changed on PageSettings to what is shown: bold text, the font size of
    /// every lyrics line, then (after 200 ms for the new sizes to lay out, as GridLyrics_SizeChanged
    /// waits) the current line's position and blur. Translation and bold text of the lines
    /// themselves are read when the lines are built, so they follow with the next lyrics.
    /// </summary>
    public async Task ApplySettings()
    {
        SettingsChanged();
        if (appliedFontSizeScale != SettingsHelper.Settings.FontSizeScale)
        {
            appliedFontSizeScale = SettingsHelper.Settings.FontSizeScale;
            foreach (var child in StackLayoutLyrics.Children)
            {
                if (child is MainLyricsLine line) line.UpdateFontSize();
                else if (child is MainLyricsWrittenBy writtenBy) writtenBy.UpdateFontSize();
            }
        }

        try
        {
            await Task.Delay(200);
            ScrollLyricsUpdatePosition(CurrentLine, false);
        }
        catch { }
    }
}
