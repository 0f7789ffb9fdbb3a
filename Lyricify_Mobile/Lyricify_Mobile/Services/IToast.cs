namespace Lyricify_Mobile
{
    /// <summary>
    /// Short messages shown by the platform; every platform registers one.
    /// </summary>
    public interface IToast
    {
        void ShortAlert(string message);
        void LongAlert(string message);
    }
}
