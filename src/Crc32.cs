namespace xdeltagui
{
    // CRC-32 of a file, its bytes big-endian: the order getCrc prints them in.
    public class Crc32 : Force.Crc32.Crc32Algorithm
    {
    }
}
