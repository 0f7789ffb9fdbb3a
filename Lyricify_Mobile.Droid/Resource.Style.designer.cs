namespace Lyricify_Mobile.Droid {
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style","IDE0079:Remove unnecessary suppression")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style","IDE1006:Naming Styles")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style","RCS1036:Remove redundant empty line.")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style","RCS1037:Remove trailing white-space.")]
    public partial class Resource {
        public partial class Style
        {
            static Style()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Style()
            {
            }
        }
    }
}
