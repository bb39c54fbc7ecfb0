/*
 * Pairs an unsigned 16-bit position with an unsigned 16-bit length.
 */
namespace ClueSync
{
    class t_flash_block
    {
        public ushort pos;
        public ushort len;
    }
}
