/*
 * Describes an EEPROM target with one 1024-address sector starting at 0 and, when IsParallax is
 * set, fills the image's app header from the image contents. FillAppHeader joins the data of
 * segments at address 64 and above, checking that each of them runs straight into the next
 * segment. It then stores the byte count in the segment at address 40 and a CRC of those bytes in
 * the segment at address 36. Without IsParallax the image is left unchanged, and the other IFlash
 * hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AppHeaderLibraryCS;

namespace PhaserBootloaderLibrary
{
    public class EEPROM : IFlash
    {
        #region Protected Fields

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
                return 4;
            }
        }

        public List<Sector> SectorList
        {
            get
            {
                return Sectors;
            }
        }

        /// <summary>
        /// Set only by the bool constructor or directly; the parameterless constructor leaves it
        /// false, which turns FillAppHeader into a no-op.
        /// </summary>
        public bool IsParallax { get; set; }
        #endregion

        #region Constructors

        public EEPROM()
        {
            Sectors = new List<Sector>();
            Sectors.Add(new Sector() 
                        { 
                            // 1024 EEProm addresses are available starting at 0.
                            Address = 0x00000000, 
                            Count = 1024,
                            Erased = false
                        });
        }
        
        public EEPROM(bool isParallax)
        {
            Sectors = new List<Sector>();
            Sectors.Add(new Sector() 
                        { 
                            // 1024 EEProm addresses are available starting at 0.
                            Address = 0x00000000, 
                            Count = 1024,
                            Erased = false
                        });
            IsParallax = isParallax;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Uses the same overlap test as the other targets. With the single sector 0..0x3FF,
        /// address 0x3F0 with count 0x20 ends at 0x40F and matches index 0 because its start lies
        /// inside the sector.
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
            if ( !IsParallax )
            {
                return;
            }
            int file_length = 0;
            var file_list = new List<byte>();
            // next stays null for the last segment, and the contiguity check accepts that.
            for (int index = 0; index < image.SegmentList.Count; index++)
            {
                var current = image.SegmentList[index];
                Segment next = null;
                if( index < image.SegmentList.Count - 1)
                {
                    next = image.SegmentList[index + 1];
                }

                // Because of the &&, segments below 64, including the header slots at 36 and 40,
                // are neither counted nor checked. For example, segments at 64 with 16 bytes and
                // at 80 with 8 bytes give 64 + 16 = 80, so both pass and file_length becomes 24.
                if( current.Address >= 64 && AssureContiguousAddresses(current, next))
                {
                    file_length += current.Data.Length;
                    file_list.AddRange(current.Data);
                }
            }

            var length = BitConverter.GetBytes(file_length);
            // If no segment starts at exactly 40, FirstOrDefault yields null and Array.Copy
            // throws; that segment must also hold at least 4 bytes. The bytes are written in
            // BitConverter's host order.
            Array.Copy(length, 0, image.SegmentList.Where(x => x.Address.Equals(40u)).FirstOrDefault().Data, 0, length.Length);
            var crc = BitConverter.GetBytes(AppHeader.FCE_CRC(file_list.ToArray(), 0, (uint)file_list.Count));
            Array.Copy(crc, 0, image.SegmentList.Where(x => x.Address.Equals(36u)).FirstOrDefault().Data, 0, crc.Length);
        }

        /// <summary>
        /// Returns true when nextSegment is null or begins at segment.Address +
        /// segment.Data.Length. Otherwise it throws with both addresses in hex, so it never returns
        /// false.
        /// </summary>
        private bool AssureContiguousAddresses(Segment segment, Segment nextSegment)
        {
            var result = ( nextSegment != null ? (segment.Address + segment.Data.Length) == nextSegment.Address : true);
            if( !result )
            {
                throw new Exception("Eeprom Addresses aren't contiguous 0x" + segment.Address.ToString("X2") + " to 0x" + (nextSegment != null ? nextSegment.Address.ToString("X2") : null));
            }
            return result;
        }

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
