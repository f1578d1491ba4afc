// Stands in for MvvmCross's plugin loading (MvxPluginAttribute, IMvxPlugin) and the PictureChooser plugin's task, whose
// platform part is in stubs/Libraries. Not the program.
using System;
using System.IO;

namespace MvvmCross.Plugin
{
    /// <summary>Marks a plugin's platform class; the setup loads each one it finds beside the app.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MvxPluginAttribute : Attribute { }

    public interface IMvxPlugin
    {
        void Load();
    }
}

namespace MvvmCross.Plugin.PictureChooser
{
    public interface IMvxPictureChooserTask
    {
        /// <summary>Asks the camera for a picture: pictureAvailable gets it as a JPEG, at most maxPixelDimension on its longer side; assumeCancelled when none came.</summary>
        void TakePicture(int maxPixelDimension, int percentQuality, Action<Stream> pictureAvailable, Action assumeCancelled);
    }
}
