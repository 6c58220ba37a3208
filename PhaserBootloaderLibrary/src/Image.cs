/*
 * Holds a firmware image for a given IFlash target as an ordered list of byte segments, each
 * tagged with an address. Parse reads a text form: a first line of part character plus version,
 * then '@' address lines, each followed by lines of space-separated hex bytes, ended by 'q' or a
 * blank line. SaveToFile writes that form back out. Parse passes each finished segment to the
 * target's PadIfNeeded, Read drives a caller's callback over the target's sectors, and
 * FillAppHeader lets the target patch header bytes into the segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace PhaserBootloaderLibrary
{
    public class Image
    {
        #region Public Fields

        public const string CurrentVersion = "1";
        public byte Part;
        public string Version;

        /// <summary>
        /// Stays null until AddSegment or Parse runs, so SegmentList can return null on a fresh
        /// image.
        /// </summary>
        private List<Segment> _segmentList;
        private IFlash _flash;

        #endregion

        #region Public Properties

        public List<Segment> SegmentList
        {
            get { return _segmentList; }
        }

        public int TotalSize
        {
            get 
            {
                var totalSize = 0;
                if( _segmentList != null)
                {
                    foreach (var segment in _segmentList)
                    {
                        totalSize += segment.Data.Length;
                    }
                }
                return totalSize;
            }
        }

        /// <summary>
        /// Joins every segment's bytes in list order before taking the CRC32, so segment order
        /// changes the result; an image with no list yields 0.
        /// </summary>
        public uint Checksum
        {
            get 
            {
                uint checkSum = 0;
                if( _segmentList != null)
                {
                    var combinedSegmentList = new List<byte>();
                    foreach (var segment in _segmentList)
                    {
                        combinedSegmentList.AddRange(segment.Data); 
                    }
                    checkSum = CRCStream.CRC32(combinedSegmentList.ToArray(), 0, combinedSegmentList.Count);
                }
                return checkSum;
            }
        }

        public IFlash Flash
        {
            get { return _flash; }
        }
        #endregion

        #region Constructors

        public Image(IFlash flash, byte part = 0)
        {
            _flash = flash;
            Part = part;
            Version = CurrentVersion;
        }
        #endregion

        #region Public Methods

        public void AddSegment(Segment segment)
        {
            if (_segmentList == null)
            {
                _segmentList = new List<Segment>();
            }
            SegmentList.Add(segment);
        }

        /// <summary>
        /// The callback is awaited before KeepReading so the target can inspect data the callback
        /// just loaded; DsPICFlash uses this to size its third sector. Returns false only for a
        /// null callback, and true even when KeepReading ended the loop early.
        /// </summary>
        public async Task<bool> Read(Func<Sector, Task> readCallback) 
        {
            var result = false; 
            if (readCallback != null)
            {
                foreach (var sector in _flash.SectorList)
                {
                    await readCallback(sector);
                    if (!_flash.KeepReading(this, sector))
                    {
                        break;
                    }
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Any exception, including one from a null segment list, is swallowed and reported as
        /// false. Disposing the StreamWriter also closes the caller's stream.
        /// </summary>
        public bool SaveToFile(System.IO.Stream stream, bool writeVersionLine = true, int lineByteCount = 16)
        {
            bool result = false;
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(stream))
                {
                    if (writeVersionLine)
                    {
                        sw.Write((char)Part);
                        sw.WriteLine(Version);
                    }
                    foreach (var segment in SegmentList)
                    {
                        segment.WriteToStream(sw, (Part == 'E'), lineByteCount); // EEPROM
                    }
                    sw.WriteLine("q");
                }
                result = true;
            }
            catch
            {
            }
            return result;
        }

        public bool Parse(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var sr = new StreamReader(stream))
            {
                return Parse(sr);
            }
        }

        public bool Parse(StreamReader sr)
        {
            bool result = false;
            Segment segment = null;
            // Replaces any segments already held. The first line must be present and non-empty, or
            // indexing into it throws.
            _segmentList = new List<Segment>();
            string line = sr.ReadLine();
            Part = (byte)line[0];
            Version = line.Substring(1);
            line = sr.ReadLine(); // Read first line of actual dataset
            // An empty line ends the data just as 'q' does.
            while (line != null && line.Length > 0)
            {
                line = line.Trim();
                if (line[0] == 'q')
                {
                    break;
                }
                // Starting a new segment first stores the previous one if it got any bytes, so a
                // segment with no data lines is dropped. Data lines before the first '@' are
                // ignored.
                if (line[0] == '@') // Dealing with an address line
                {
                    if (segment != null && segment.Data != null && segment.Data.Length > 0)
                    {
                        _flash.PadIfNeeded(segment);
                        _segmentList.Add(segment);
                    }
                    segment = new Segment();
                    // For example, "@1000" gives address 0x1000.
                    segment.Address = Convert.ToUInt32(line.Substring(1), 16);
                }
                else if (segment != null)
                {
                    var currentLine = line.Split(' ');
                    if (currentLine != null && currentLine.Length > 0)
                    {
                        if (segment.Data == null)
                        {
                            segment.Data = new byte[currentLine.Length];
                        }
                        else
                        {
                            // For example, after "0A 0B" Data holds 2 bytes; the line "0C" grows
                            // it to 3, position becomes 2, and Data[2] becomes 0x0C.
                            Array.Resize<byte>(ref segment.Data, segment.Data.Length + currentLine.Length);
                        }
                        var position = segment.Data.Length - currentLine.Length;
                        for (int i = 0; i < currentLine.Length; i++)
                        {
                            segment.Data[i + position] = Convert.ToByte(currentLine[i], 16);
                        }
                        // result turns true only once some data line has been parsed.
                        result = true;
                    }
                }
                line = sr.ReadLine();
            }
            // Stores the last segment, since no later '@' line did so.
            if (segment != null && segment.Data != null && segment.Data.Length > 0)
            {
                _flash.PadIfNeeded(segment);
                _segmentList.Add(segment);
            }
            return result;
        }

        public void FillAppHeader()
        {
            _flash.FillAppHeader(this);
        }
        #endregion
    }
}
