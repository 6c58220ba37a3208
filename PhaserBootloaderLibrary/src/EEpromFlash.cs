/*
 * Describes a generic EEPROM target as one sector of 4096 addresses starting at 0, reported with
 * type 'E' and element size 4. SectorSpan matches a range against that sector. The IFlash hooks
 * leave images and segments untouched and let reading run through the sector.
 */
using System.Collections.Generic;

namespace PhaserBootloaderLibrary
{
    public class EEPromFlash : IFlash
    {
        #region Protected Fields

        /// <summary>
        /// SectorList returns this list as is, so both expose one list instance.
        /// </summary>
        public List<Sector> Sectors;

        #endregion

        #region Public Properties

        public byte FlashType
        {
            get { return 0x45; /* ="E" */ }
        }

        public int ElementSize
        {
            get
            {
                return 4; // 32-bit EEProm addressing
            }
        }

        public List<Sector> SectorList
        {
            get
            {
                return Sectors;
            }
        }
        #endregion

        #region Constructors

        public EEPromFlash()
        {
            Sectors = new List<Sector>();
            Sectors.Add(new Sector() 
                        { 
                            Address = 0x00000000, 
                            Count = 4096,
                            Erased = false
                        });
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The only sector spans 0..0xFFF, so any inclusive range that starts in it, ends in it or
        /// lies across it returns true with index 0. Address 0x1000 with count 0x10 lies past it,
        /// ending at 0x100F, and returns false with an empty list.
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
        public void FillAppHeader(Image image)
        {
        }

        /// <summary>
        /// Always true, so Image.Read passes the one sector to its callback.
        /// </summary>
        public bool KeepReading(Image image, Sector sector)
        {
            return true;
        }

        public void PadIfNeeded(Segment segment)
        {
        }

        #endregion
    }
}
