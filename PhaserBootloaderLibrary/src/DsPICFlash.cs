using System;
using System.Collections.Generic;

using AppHeaderLibraryCS;

namespace PhaserBootloaderLibrary
{
    /// <summary>
    /// Layout of the signal controller's program flash. The application header is segment 1, and
    /// its header words are split by a two-byte gap for each 32-bit value.
    /// </summary>
    public class DsPICFlash : IFlash
    {
        #region Private Fields

        private byte _FlashType;
        
        #endregion

        #region Protected Fields

        public List<Sector> Sectors;

        #endregion

        #region Public Properties

        public byte FlashType
        {
            get { return _FlashType; }
        }

        public int ElementSize
        {
            get
            {
                return 1; // 24-bit Program Flash Word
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

        public DsPICFlash(char part)
        {

            // The part character passed in becomes FlashType, so one class serves more than one
            // part letter.
            _FlashType = (byte)part;
            Sectors = new List<Sector>();
            Sectors.Add(new Sector() 
                        { 
                            Address = 0x00003004, // Address in dsPIC18SMPS demo source code is dependent on size of linker section information.  Don't hardcode
                            Count = 0x00000640,   // Sequential addresses containing default branch.
                            Erased = false
                        });
            Sectors.Add(new Sector()
                        {
                            Address = 0x00003330,   // address for self address pointer
                            Count = 0x00000020,     // length in addresses of the Self Address Pointer section
                            Erased = false
                        });
            // No Count is set here, so this sector starts at zero length until KeepReading sets it
            // from the image header.
            Sectors.Add(new Sector()
                        {
                            Address = 0x00003340,   // address of the start of the flash managed in bank sector
                            Erased = false
                        });
        }

        #endregion

        #region Public Methods

        #region IFlash implementation
        /// <summary>
        /// Header layout written into segment 1: length at offset 0, full CRC of segment 0 at
        /// offset 8, and CRC of the bytes after the 32-byte header at offset 16. Each value takes 8
        /// bytes once padded.
        /// </summary>
        public void FillAppHeader(Image image)
        {
            // Make sure we have something to change and the app header is there
            if( image.SegmentList.Count > 1 )
            {
                // Set the size
                var count = image.SegmentList[1].Data.Length - 32;
                var countBytes = new List<byte>(BitConverter.GetBytes(count));
                EntrePadByteList(ref countBytes);
                Array.Copy(countBytes.ToArray(), 0, image.SegmentList[1].Data, 0, countBytes.Count);

                // Set the Software CRC (Full CRC)
                var fullCRC = new List<byte>(BitConverter.GetBytes(AppHeader.FCE_CRC(image.SegmentList[0].Data, 0, (uint)image.SegmentList[0].Data.Length)));
                EntrePadByteList(ref fullCRC);
                Array.Copy(fullCRC.ToArray(), 0, image.SegmentList[1].Data, 8, fullCRC.Count);

                // Set the File CRC
                var file = new byte[count];
                // The file CRC must be computed after the length is written, but it covers only
                // bytes 32 and up, so the header fields written above do not affect it.
                Array.Copy(image.SegmentList[1].Data, 32, file, 0, count);
                var fileCRC = new List<byte>(BitConverter.GetBytes(AppHeader.FCE_CRC(file, 0, (uint)count)));
                EntrePadByteList(ref fileCRC);
                Array.Copy(fileCRC.ToArray(), 0, image.SegmentList[1].Data, 16, fileCRC.Count);
            }
        }

        /// <summary>
        /// Reads the length stored in the header of segment 1 and uses it to size sector 2. Segment
        /// 1 must already have been filled by the read callback for the 0x3330 sector (the header).
        /// </summary>
        public bool KeepReading(Image image, Sector sector)
        {
            // Figure out how big the 3rd sector on the dsPIC should be
            if (sector.Address.Equals(0x3330u))
            {
                // Takes the 4 useful bytes out of the padded 8-byte layout: bytes 0 and 1, then 4
                // and 5. This is the reverse of EntrePadByteList.
                var toConvert = new byte[4] { 
                            image.SegmentList[1].Data[0], 
                            image.SegmentList[1].Data[1],
                            image.SegmentList[1].Data[4],
                            image.SegmentList[1].Data[5]
                };
                // Math.Min to prevent over flashing
                Sectors[2].Count = Math.Min(BitConverter.ToUInt32(toConvert, 0), 46080u);
            }
            return true;
        }

        public void PadIfNeeded(Segment segment)
        {
            // Make sure the segment is divisible by 4 bytes
            if( segment.Data.Length % 4 != 0)
            {
                // Rounds the length up with zeros. For example, 10 bytes become 12.
                var data = new byte[segment.Data.Length + (4 - (segment.Data.Length % 4))];
                segment.Data.CopyTo(data, 0);
                segment.Data = data;
            }
        }
        #endregion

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

        #region Private Methods

        /// <summary>
        /// Turns 4 bytes [a b c d] into 8 bytes [a b 0 0 c d 0 0], so each 16-bit half sits in its
        /// own word followed by a zero phantom byte pair.
        /// </summary>
        private void EntrePadByteList(ref List<byte> bytes)
        {
            // A hack to skip the phantom word reserved in flash
            bytes.AddRange(new byte[2]);
            bytes.InsertRange(2, new byte[2]);
        }
        #endregion
    }
}
