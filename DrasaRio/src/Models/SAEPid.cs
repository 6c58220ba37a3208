/*
 * Describes one SAE PID: label, mode and id bytes, a byte parser and a conversion id.
 */
using System;

namespace DrasaRio.Models
{
    public class SAEPid
    {
        public string IDString;
        public byte Mode;
        public byte Id;
        public Func<byte[], int, float> ParseDataAction;
        public int ConversionId;
    }
}
