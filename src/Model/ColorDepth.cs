/*
 * Grayscale pixel depths, with 8-bit as value zero and 12-bit as one.
 */
namespace Imaging.Model
{
    public enum ColorDepth
        : int
    {
        Grayscale8Bit = 0x00,
        Grayscale12Bit = 0x01
    }
}
