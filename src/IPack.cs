/*
 * Declares values that convert to bytes and parse back, and IPack2 adds parsing from an index.
 */
namespace FObjBase
{
    public interface IPack
    {
        byte[] ToBytes();
        bool TryParse(byte[] value);
    }

    public interface IPack2 : IPack
    {
        bool TryParse(byte[] value, int index, out int cnt);
    }
}
