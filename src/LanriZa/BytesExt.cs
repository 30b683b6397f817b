/*
 * Turns a byte array into uppercase hex text, two digits per byte.
 */
namespace LanriZa
{
    public static class BytesExt
    {
        public static string HexString(this byte[] x)
        {
            string s = "";
            foreach (var b in x)
            {
                // X2 zero-pads, so byte 10 becomes "0A".
                s += b.ToString("X2");
            }
            return s;
        }
    }
}
