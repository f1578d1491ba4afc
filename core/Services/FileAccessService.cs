using System;
using System.IO;

namespace FenveTro.MVVM.Services
{
    public interface IFileAccessService
    {
        string GetLocalFilePath(string fileName);
    }

    /// <summary>Files of the app live in its personal folder, as on Xamarin.</summary>
    public class FileAccessService : IFileAccessService
    {
        public string GetLocalFilePath(string fileName)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
