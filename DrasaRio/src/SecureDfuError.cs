/*
 * Turns numeric error codes from a secure DFU exchange into their constant names as readable text.
 * ErrorString checks the main code first. It looks at the second argument only when the main code
 * equals EXTENDED_ERROR, because the extended codes reuse the same small values as the main codes.
 * Any pair that matches nothing gives "Unknown Error".
 */
namespace DrasaRio
{
    public class SecureDfuError
    {
        /// <summary>
        /// For example, ErrorString(0x0A) returns "OPERATION_FAILED", ErrorString(0x0B, 0x0A)
        /// returns "EXT_ERROR_HASH_FAILED", and ErrorString(0x0B, 0x01) falls through to "Unknown
        /// Error"; extendedCode defaults to 0, which matches no extended constant.
        /// </summary>
        public static string ErrorString(int errorCode, byte extendedCode = 0)
        {
            // The byte constants widen to int for these comparisons, so a code above 255 can never
            // match and ends at "Unknown Error".
            if (errorCode == OP_CODE_NOT_SUPPORTED) return "OP_CODE_NOT_SUPPORTED";
            if (errorCode == INVALID_PARAM) return "INVALID_PARAM";
            if (errorCode == INSUFFICIENT_RESOURCES) return "INSUFFICIENT_RESOURCES";
            if (errorCode == INVALID_OBJECT) return "INVALID_OBJECT";
            if (errorCode == UNSUPPORTED_TYPE) return "UNSUPPORTED_TYPE";
            if (errorCode == OPERATION_NOT_PERMITTED) return "OPERATION_NOT_PERMITTED";
            if (errorCode == OPERATION_FAILED) return "OPERATION_FAILED";
            // The extended table must stay inside this branch: 0x0A means OPERATION_FAILED as a
            // main code but EXT_ERROR_HASH_FAILED as an extended code.
            if (errorCode == EXTENDED_ERROR)
            {
                if (extendedCode == EXT_ERROR_WRONG_COMMAND_FORMAT) return "EXT_ERROR_WRONG_COMMAND_FORMAT";
                if (extendedCode == EXT_ERROR_UNKNOWN_COMMAND) return "EXT_ERROR_UNKNOWN_COMMAND";
                if (extendedCode == EXT_ERROR_INIT_COMMAND_INVALID) return "EXT_ERROR_INIT_COMMAND_INVALID";
                if (extendedCode == EXT_ERROR_FW_VERSION_FAILURE) return "EXT_ERROR_FW_VERSION_FAILURE";
                if (extendedCode == EXT_ERROR_HW_VERSION_FAILURE) return "EXT_ERROR_HW_VERSION_FAILURE";
                if (extendedCode == EXT_ERROR_SD_VERSION_FAILURE) return "EXT_ERROR_SD_VERSION_FAILURE";
                if (extendedCode == EXT_ERROR_SIGNATURE_MISSING) return "EXT_ERROR_SIGNATURE_MISSING";
                if (extendedCode == EXT_ERROR_WRONG_HASH_TYPE) return "EXT_ERROR_WRONG_HASH_TYPE";
                if (extendedCode == EXT_ERROR_HASH_FAILED) return "EXT_ERROR_HASH_FAILED";
                if (extendedCode == EXT_ERROR_WRONG_SIGNATURE_TYPE) return "EXT_ERROR_WRONG_SIGNATURE_TYPE";
                if (extendedCode == EXT_ERROR_VERIFICATION_FAILED) return "EXT_ERROR_VERIFICATION_FAILED";
                if (extendedCode == EXT_ERROR_INSUFFICIENT_SPACE) return "EXT_ERROR_INSUFFICIENT_SPACE";
            }

            // This is also reached when the main code is EXTENDED_ERROR but the extended code is
            // not in the table.
            return "Unknown Error";
        }

        public static byte OP_CODE_NOT_SUPPORTED = 0x02;
        public static byte INVALID_PARAM = 0x03;
        public static byte INSUFFICIENT_RESOURCES = 0x04;
        public static byte INVALID_OBJECT = 0x05;
        public static byte UNSUPPORTED_TYPE = 0x07;
        public static byte OPERATION_NOT_PERMITTED = 0x08;
        public static byte OPERATION_FAILED = 0x0A;
        public static byte EXTENDED_ERROR = 0x0B;

        // Extended error codes
        public static byte EXT_ERROR_WRONG_COMMAND_FORMAT = 0x02;
        public static byte EXT_ERROR_UNKNOWN_COMMAND = 0x03;
        public static byte EXT_ERROR_INIT_COMMAND_INVALID = 0x04;
        public static byte EXT_ERROR_FW_VERSION_FAILURE = 0x05;
        public static byte EXT_ERROR_HW_VERSION_FAILURE = 0x06;
        public static byte EXT_ERROR_SD_VERSION_FAILURE = 0x07;
        public static byte EXT_ERROR_SIGNATURE_MISSING = 0x08;
        public static byte EXT_ERROR_WRONG_HASH_TYPE = 0x09;
        public static byte EXT_ERROR_HASH_FAILED = 0x0A;
        public static byte EXT_ERROR_WRONG_SIGNATURE_TYPE = 0x0B;
        public static byte EXT_ERROR_VERIFICATION_FAILED = 0x0C;
        public static byte EXT_ERROR_INSUFFICIENT_SPACE = 0x0D;

        // Buttonless error codes

        public static byte BUTTONLESS_ERROR_OP_CODE_NOT_SUPPORTED = 0x02;
        public static byte BUTTONLESS_ERROR_OPERATION_FAILED = 0x04;
    }
}
