/*
 * Models a flash of fifteen contiguous sectors (seven of 16 KB, one of 128 KB, seven of 256 KB)
 * starting at 0x08004000. SectorSpan maps an address range onto indices into that sector list.
 * FillAppHeader packs an image's segments into one buffer, has AppHeader fill in the header, and
 * copies 12 bytes back into the second segment. KeepReading uses the header's length to decide
 * when enough sectors have been read, and PadIfNeeded rounds segments up to whole 4-byte words.
 */
using AppHeaderLibraryCS;
using System;
using System.Collections.Generic;

namespace PhaserBootloaderLibrary
{
    public class XMCFlash : IFlash
    {
        #region Private Member Variables 

        private const UInt32 mask_uncached                = 0x04000000;      // The uncached bit is 0x00#0000

        private const UInt32 XMC_FLASH_SECTOR_1           = 0x08004000;           // 16K (address for cached memory)
        private const UInt32 XMC_FLASH_SECTOR_2           = 0x08008000;           // 16K
        private const UInt32 XMC_FLASH_SECTOR_3           = 0x0800C000;           // 16K
        private const UInt32 XMC_FLASH_SECTOR_4           = 0x08010000;           // 16K
        private const UInt32 XMC_FLASH_SECTOR_5           = 0x08014000;           // 16K
        private const UInt32 XMC_FLASH_SECTOR_6           = 0x08018000;           // 16K
        private const UInt32 XMC_FLASH_SECTOR_7           = 0x0801C000;           // 16K
        private const UInt32 XMC_FLASH_SECTOR_8           = 0x08020000;           // 128K
        private const UInt32 XMC_FLASH_SECTOR_9           = 0x08040000;           // 256K
        private const UInt32 XMC_FLASH_SECTOR_10          = 0x08080000;           // 256K
        private const UInt32 XMC_FLASH_SECTOR_11          = 0x080C0000;           // 256K
        private const UInt32 XMC_FLASH_SECTOR_12          = 0x08100000;           // 256K
        private const UInt32 XMC_FLASH_SECTOR_13          = 0x08140000;           // 256K
        private const UInt32 XMC_FLASH_SECTOR_14          = 0x08180000;           // 256K
        private const UInt32 XMC_FLASH_SECTOR_15          = 0x081C0000;           // 256K

        #endregion Private Member Variables 

        #region Public Member Variables

        /// <summary>
        /// Kept in ascending address order with no gaps, the last sector ending just below
        /// 0x08200000. SectorSpan returns positions in this list, and KeepReading measures from its
        /// first entry. SectorList returns this same list, so Erased changes made through either
        /// are shared.
        /// </summary>
        public List<Sector> Sectors;

        #endregion Public Member Variables

        #region Public Properties

        public byte FlashType
        {
            get
            {
                // The ASCII code of 'X', which is 88.
                return (byte)('X');
            }
        }

        public int ElementSize
        {
            get
            {
                return 1; // For XMC, bytes are writable
            }
        }
        public List<Sector> SectorList
        {
            get { return Sectors; }
        }

        #endregion Public Properties
        
        #region Constructor

        public XMCFlash()
        {
            // Every sector starts with Erased set to false.
            Sectors = new List<Sector>();

            // 7 x 16 KB
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_1, Count =  16 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_2, Count =  16 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_3, Count =  16 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_4, Count =  16 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_5, Count =  16 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_6, Count =  16 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_7, Count =  16 * 1024, Erased = false });

            // 1 x 128 KB
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_8, Count = 128 * 1024, Erased = false });

            // 7 x 256 KB
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_9 , Count =  256 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_10, Count =  256 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_11, Count =  256 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_12, Count =  256 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_13, Count =  256 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_14, Count =  256 * 1024, Erased = false });
            Sectors.Add(new Sector() { Address = XMC_FLASH_SECTOR_15, Count =  256 * 1024, Erased = false });
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// A sector is included if the range's first byte lies in it, its last byte lies in it, or
        /// the range covers it completely. Indices are zero-based, so XMC_FLASH_SECTOR_1 is index
        /// 0. For example, address 0x08006000 with count 0x4000 ends at 0x08009FFF, giving indices
        /// 0 and 1. Returns false when no sector overlaps.
        /// </summary>
        public bool SectorSpan(out List<Int32> sectorIndexList, UInt32 address, UInt32 count)
        {
            sectorIndexList = new List<Int32>();

            for (Int32 i = 0; i < Sectors.Count; i++)
            {
                Sector sector = Sectors[i];
                // Both last addresses are inclusive, so a range ending exactly at a sector
                // boundary is not counted in the next sector.
                UInt32 lastSectorAddress = sector.Address + sector.Count - 1;
                UInt32 lastImageAddress = address + count - 1;

                if (address >= sector.Address && address <= lastSectorAddress)
                {
                    sectorIndexList.Add(i);
                }
                else if (lastImageAddress >= sector.Address && lastImageAddress <= lastSectorAddress)
                {
                    sectorIndexList.Add(i);
                }
                else if (address < sector.Address && lastImageAddress >= lastSectorAddress)
                {
                    sectorIndexList.Add(i);
                }
            }

            return sectorIndexList.Count > 0;
        }

        /// <summary>
        /// The first segment gets a fixed 512-byte slot, and later segments are packed straight
        /// after it. For example, segments of 300, 12 and 1000 bytes give 512 + 12 + 1000 = 1524
        /// bytes. Segment 0 fills bytes 0–299, zeros run to 511, segment 1 starts at 512 and
        /// segment 2 at 524.
        /// </summary>
        public void FillAppHeader(Image image)
        {
            Int32 size = 0;
            foreach (Segment segment in image.SegmentList)
            {
                if (size == 0)
                {
                    size += 512;
                }
                else
                {
                    size += segment.Data.Length;
                }
            }

            byte[] data = new byte[size];

            Int32 offset = 0;
            foreach (Segment segment in image.SegmentList)
            {
                for (Int32 i = 0; i < segment.Data.Length; i++)
                {
                    data[offset++] = segment.Data[i];
                }
                // This zero-fills the rest of the first segment's 512-byte slot. Once offset
                // reaches 512 it does nothing for later segments.
                while (offset < 512)
                {
                    data[offset++] = 0;
                }
            }

            // FillInAppHeader receives the whole packed buffer, not the segments separately.
            AppHeader.FillInAppHeader(data);

            // Copies the 12 bytes at offset 512, the start of the second segment's packed
            // position, back into that segment. The image must therefore have at least two
            // segments, the second at least 12 bytes long.
            Array.Copy(data, 512, image.SegmentList[1].Data, 0, 12);
        }
        
        /// <summary>
        /// Returns false once the flash read so far, from the first sector's start through the end
        /// of this sector, covers the post-header length. With no segments, or with a length that
        /// is zero or negative, it keeps reading. For example, the sector at 0x08008000 of 16384
        /// bytes gives end = 0x4000 + 16384 = 32768, so a length of 20000 stops reading.
        /// </summary>
        public bool KeepReading(Image image, Sector sector)
        {
            bool keepReading = true;

            if (image.SegmentList.Count > 0)
            {
                Int32 length = AppHeader.GetAppPostHeaderLength(image.SegmentList[0].Data); // This includes the 12 bytes after the header
                if (length > 0)
                {
                    // This is the offset just past this sector, counted from the start of the
                    // flash in elements. Since ElementSize is 1, it is a byte count.
                    Int64 end = sector.Address - this.Sectors[0].Address + sector.Count / ElementSize;
                    if (length <= end)
                    {
                        keepReading = false;
                    }
                }
            }
            return keepReading;
        }

        /// <summary>
        /// Grows a segment whose length is not a multiple of 4 up to the next multiple, with zero
        /// bytes at the end. For example, 10 bytes become 12. Data is replaced with a new array
        /// rather than resized in place.
        /// </summary>
        public void PadIfNeeded(Segment segment)
        {
            if ((segment.Data.Length % 4) != 0) // XMC requires 4 byte writes
            {
                byte[] data = new byte[segment.Data.Length + (4 - segment.Data.Length % 4)];
                segment.Data.CopyTo(data, 0);
                segment.Data = data;
            }
        }

        #endregion Public Methods
    }
}
