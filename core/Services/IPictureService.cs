/*
 * Declares progress-picture operations: shrinking an image to a maximum pixel dimension and JPEG
 * quality, reading a cached copy, and saving to the gallery or database.
 */
using FenveTro.MVVM.Database;
using FenveTro.MVVM.Models;

namespace FenveTro.MVVM.Services
{
    public interface IPictureService
    {
        byte[] ReduceProgressImageSize(byte[] orgImg, int maxPixelDimension, int jpegQuality);
        string GetImageFromLocal(ProgressPicture cachedImg);
        void SaveImageToGallery(byte[] img);
        void SaveImageToDB(byte[] img, ProgressPicModel picInfo);
    }
}
