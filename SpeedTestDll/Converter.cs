namespace net.jbcg.Encryption
{
    /// <summary>
    /// Converts the 4-byte lengths of the speed test protocol, in network byte order (big-endian).
    /// </summary>
    public class Converter
    {
        public static byte[] toByte(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static int toInt(byte[] b)
        {
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }
    }
}
