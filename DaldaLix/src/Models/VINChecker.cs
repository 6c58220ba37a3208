/*
 * Validates a 17-character VIN by recomputing its check digit and comparing it with the ninth
 * character; Validate returns the VIN on a match, otherwise an empty string.
 */
namespace DaldaLix.Models
{
	public class VINChecker
    {
        private static int Transliterate(char c)
        {
            // Uses the character's position modulo 10: 'A' at index 11 gives 1, 'S' at 32 gives 2.
            return "0123456789.ABCDEFGH..JKLMN.P.R..STUVWXYZ".IndexOf(c) % 10;
        }

        private static char GetCheckDigit(string vin)
        {
            string map = "0123456789X";
            // 'X' stands for weight 10, the ninth position has weight 0, and a remainder of 10
            // yields check digit 'X'.
            string weights = "8765432X098765432";

            int sum = 0;
            for (int i = 0; i < 17; ++i)
            {
                sum += Transliterate(vin[i]) * map.IndexOf(weights[i]);
            }

            int remainder = sum % 11;
            if (remainder < 0 || remainder > map.Length - 1)
            {
                return ' ';
            }

            return map[sum % 11];
        }

        public static string Validate(string vin)
        {
            if (vin.Length == 17 && GetCheckDigit(vin) == vin[8])
            {
                return vin;
            }

            return string.Empty;
        }
    }
}
