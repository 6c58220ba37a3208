/*
 * Describes a flash target for the bootloader: its type code, sector layout, write element size,
 * header filling, read-stop test and segment padding.
 */
using System;
using System.Collections.Generic;

namespace PhaserBootloaderLibrary
{
    public interface IFlash
    {
        byte FlashType { get; }
        bool SectorSpan(out List<Int32> sectorIndexList, UInt32 address, UInt32 count);
        Int32 ElementSize { get; }
        void FillAppHeader(Image image);
        List<Sector> SectorList { get; }
        bool KeepReading(Image image, Sector sector);
        void PadIfNeeded(Segment segment);
    }
}
