/*
 * Describes a flash region; Upload reads Count elements starting at Address.
 */
namespace PhaserBootloaderLibrary
{
    public class Sector
    {
        public uint Address;

        public uint Count;
        public bool Erased;
    }
}
