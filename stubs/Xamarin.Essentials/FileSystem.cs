// Stand-in for Xamarin.Essentials files: FileSystem.AppDataDirectory, FileBase/ReadOnlyFile/FileResult,
// FilePicker (asks the text platform for a path), Launcher (the viewer only says what it opens).
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Text;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                // The path is a folder in the system temp directory, made on every read, whereas
                // Xamarin.Essentials gives the app's own private data folder.
                var path = Path.Combine(Path.GetTempPath(), "FuelMaster");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public class FileBase
    {
        public FileBase(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }
        public string FileName { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath)
        {
        }
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath)
        {
        }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }
    }

    public static class FilePicker
    {
        public static async Task<FileResult> PickAsync(PickOptions options = null)
        {
            var path = await Interaction.RequestFile(options?.PickerTitle ?? "Select a file");
            return string.IsNullOrEmpty(path) ? null : new FileResult(Path.GetFullPath(path));
        }
    }

    public class OpenFileRequest
    {
        public string Title { get; set; }
        public ReadOnlyFile File { get; set; }
    }

    public static class Launcher
    {
        public static Task OpenAsync(OpenFileRequest request)
        {
            if (request?.File == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            Interaction.Print("Opening " + request.File.FullPath);
            return Task.CompletedTask;
        }
    }
}
