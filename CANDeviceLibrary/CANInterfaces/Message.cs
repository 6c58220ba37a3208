namespace CANInterfaces
{
    /// <summary>
    /// One message to or from a CAN device: the id, its data bytes and, for block transfers, the
    /// ISO-TP frame kind it travels as.
    /// </summary>
    public class Message
    {
        public enum BlockTypes
        {
            N_PCI_SF,
            N_PCI_FF,
            N_PCI_CF,
            N_PCI_FC
        }

        public uint Id { get; set; }
        public byte[] Data { get; set; }
        public byte Length { get; set; }
        public BlockTypes Block { get; set; }
        public bool UseProgram { get; set; }
        public string Error { get; set; }
    }
}
