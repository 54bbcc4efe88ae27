using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(BT.Class.SaveService))]
namespace BT.Class
{
    public interface ISave
    {
        Task SaveAndView(string fileName, string contentType, MemoryStream stream);
    }

    /// <summary>
    /// Writes the file into the app's data folder and opens it with the platform's viewer.
    /// </summary>
    public class SaveService : ISave
    {
        public async Task SaveAndView(string fileName, string contentType, MemoryStream stream)
        {
            string path = Path.Combine(FileSystem.AppDataDirectory, fileName);
            File.WriteAllBytes(path, stream.ToArray());
            await Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path) });
        }
    }
}
