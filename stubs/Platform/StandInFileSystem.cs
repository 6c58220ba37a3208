// Stands in for MAUI's FileSystem (IFileSystem) on Android: app data and cache folders under the host's
// root folder, package files (the app's Resources/Raw assets) read from the package folder.
using Microsoft.Maui.Storage;

namespace Platform;

class StandInFileSystem : IFileSystem
{
  readonly string _packageFolder;

  public StandInFileSystem(string rootFolder, string packageFolder)
  {
    _packageFolder = packageFolder;
    AppDataDirectory = Directory.CreateDirectory(Path.Combine(rootFolder, "AppData")).FullName;
    CacheDirectory = Directory.CreateDirectory(Path.Combine(rootFolder, "Cache")).FullName;
  }

  public string CacheDirectory { get; }
  public string AppDataDirectory { get; }

  // Android answers FileNotFoundException for any package file it lacks, in a missing folder too.
  public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.Exists(Path.Combine(_packageFolder, filename))
    ? File.OpenRead(Path.Combine(_packageFolder, filename)) : throw new FileNotFoundException("No package file " + filename, filename));

  public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(_packageFolder, filename)));
}
