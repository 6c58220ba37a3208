namespace DrasaRio
{
    public class DfuBaseService
    {
        /// <summary>
        /// Every update error code has this bit set, so the low bits carry the specific error. For
        /// example, ERROR_MASK | 0x0D gives 0x100D. Code 0x1007 is not defined here.
        /// </summary>
        public static int ERROR_MASK = 4096;
        /// <summary>
        /// This is the mask alone with no low bits, so it is the only error whose value equals
        /// ERROR_MASK. New codes must use a nonzero low part to stay apart from it.
        /// </summary>
        public static int ERROR_DEVICE_DISCONNECTED = ERROR_MASK; //  hex 0x1000
        public static int ERROR_FILE_NOT_FOUND = ERROR_MASK | 0x00000001;   // hex 0x1001;
        public static int ERROR_FILE_ERROR = ERROR_MASK | 0x00000002;   // hex 0x1002;
        public static int ERROR_FILE_INVALID = ERROR_MASK | 0x00000003;   // hex 0x1003;
        public static int ERROR_FILE_IO_EXCEPTION = ERROR_MASK | 0x00000004;   // hex 0x1004;
        public static int ERROR_SERVICE_DISCOVERY_NOT_STARTED = ERROR_MASK | 0x00000005; // hex 0x1005;
        public static int ERROR_SERVICE_NOT_FOUND = ERROR_MASK | 0x00000006;   // hex 0x1006;
        public static int ERROR_INVALID_RESPONSE = ERROR_MASK | 0x00000008;   // hex 0x1008;
        public static int ERROR_FILE_TYPE_UNSUPPORTED = ERROR_MASK | 0x00000009;   // hex 0x1009;
        public static int ERROR_BLUETOOTH_DISABLED = ERROR_MASK | 0x0000000A; // hex 0x100A;
        public static int ERROR_INIT_PACKET_REQUIRED = ERROR_MASK | 0x0000000B; // hex 0x100B;
        public static int ERROR_FILE_SIZE_INVALID = ERROR_MASK | 0x0000000C;   // hex 0x100C;
        public static int ERROR_CRC_ERROR = ERROR_MASK | 0x0000000D;   // hex 0x100D;
        public static int ERROR_DEVICE_NOT_BONDED = ERROR_MASK | 0x0000000E;   // hex 0x100E;
    }
}
