namespace PhaserBootloaderLibrary
{
    /// <summary>
    /// Part byte an Image starts with before Parse reads the real one from the file.
    /// </summary>
    public enum LocationType
    {
        Main = 0
    }
}
