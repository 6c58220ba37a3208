/*
 * Describes an Altera FPGA target as a fixed list of flash sectors chosen by the constructor's
 * size argument, which Image.Read walks in order, handing each Sector to its read callback.
 * SectorSpan maps an address range onto indices of that list. The IFlash hooks do nothing here, so
 * parsed segments keep their length and reading never stops early.
 */
using System.Collections.Generic;

namespace PhaserBootloaderLibrary
{
    public class AlteraFPGAFlash : IFlash
    {
        #region Protected Fields

        /// <summary>
        /// SectorList returns this same list instance, so a change made through either one shows up
        /// in both.
        /// </summary>
        public List<Sector> Sectors;

        #endregion

        #region Public Enums

        public enum FlashSize
        {
            Flash4k,
            Flash8k,
            Flash16k,
            FLASH_SIZE_64MB
        }


        #endregion

        #region Public Properties

        public byte FlashType {
            get {
                return 0x46; // = 'F'
            }
        }

        public int ElementSize {
            get {
                return 4; // 32-bit System Flash Word
            }
        }

        public List<Sector> SectorList 
        {
            get {
                return Sectors;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Any other size (FLASH_SIZE_64MB included) leaves Sectors empty, so SectorSpan then always
        /// returns false and Image.Read reads nothing.
        /// </summary>
        public AlteraFPGAFlash(FlashSize flashSize)
        {
            Sectors = new List<Sector>();
            switch (flashSize){
                case FlashSize.Flash4k:
                    // Each size's first sector ends exactly where its second begins: 0x1000 +
                    // 0x3A00 = 0x4A00, and the second then runs to 0xD5FF.
                    Sectors.Add(new Sector()
                    {
                        Address = 0x00001000, // Second half starting at 4k
                        Count = 0x3A00, // First section is 14,848 bytes
                        Erased = false
                    });
                    Sectors.Add(new Sector()
                    {
                        Address = 0x00004A00,
                        Count = 0x8C00, // Second section is 35,840 bytes
                        Erased = false
                    });
                    break;
                case FlashSize.Flash8k:
                    // Here 0x2000 + 0x3A00 = 0x5A00, so the two sectors are again back to back,
                    // and the second ends at 0xE5FF.
                    Sectors.Add(new Sector()
                    {
                        Address = 0x00002000, // Second half starting at 8k
                        Count = 0x3A00, // First section is 14,848 bytes
                        Erased = false
                    });
                    Sectors.Add(new Sector()
                    {
                        Address = 0x00005A00,
                        Count = 0x8C00, // Second section is 35,840 bytes
                        Erased = false
                    });
                    break;
                case FlashSize.Flash16k:
                    // 0x2000 + 0x7000 = 0x9000 joins the two sectors, and the second ends at
                    // 0x9000 + 0x10800 - 1 = 0x197FF.
                    Sectors.Add(new Sector()
                    {
                        Address = 0x00002000, // Second half starting at 8k
                        Count = 0x00007000, // 28,672 bytes
                        Erased = false
                    });
                    Sectors.Add(new Sector()
                    {
                        Address = 0x00009000,
                        Count = 0x00010800, // 67,584 bytes
                        Erased = false
                    });
                    break;
                default:
                    break;
            }

        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds, in list order, the index of every sector that the inclusive range
        /// address..address+count-1 touches: its start lies inside the sector, its end lies inside
        /// it, or it covers the sector wholly. Returns true if any sector matched. For example,
        /// with Flash4k, address 0x4900 and count 0x200 end at 0x4AFF, so sector 0 (start inside
        /// 0x1000..0x49FF) and sector 1 (end inside 0x4A00..0xD5FF) both match.
        /// </summary>
        public bool SectorSpan(out List<int> sectorIndexList, uint address, uint count)
        {
            sectorIndexList = new List<int>();
            for (int index = 0; index < Sectors.Count; index++)
            {
                var sector = Sectors[index];
                var sectorEndAddress = sector.Address + sector.Count - 1;
                var addressEndAddress = address + count - 1;
                if (address >= sector.Address && address <= sectorEndAddress)
                {
                    sectorIndexList.Add(index);
                } 
                else if (addressEndAddress >= sector.Address && addressEndAddress <= sectorEndAddress)
                {
                    sectorIndexList.Add(index);
                }
                else if (address < sector.Address && addressEndAddress >= sectorEndAddress)
                {
                    sectorIndexList.Add(index);
                }
            }
            return (sectorIndexList.Count > 0);
        }
        #endregion  

        #region IFlash implementation
        /// <summary>
        /// Writes nothing into the image, so Image.FillAppHeader has no effect for this target.
        /// </summary>
        public void FillAppHeader(Image image)
        {
        }

        /// <summary>
        /// Always true, so Image.Read hands every sector to its callback.
        /// </summary>
        public bool KeepReading(Image image, Sector sector)
        {
            return true;
            }

        /// <summary>
        /// Leaves each parsed segment at the length it was read with.
        /// </summary>
        public void PadIfNeeded(Segment segment)
        {
        }

        #endregion
    }
}
