/*
 * Describes one template variant by four position-and-length blocks.
 */
namespace ClueSync
{
    class s_template_variant
    {
        public ushort first_id;
        public ushort user_objects;
        /// <summary>
        /// Each block is created here, so none is null.
        /// </summary>
        public t_flash_block body = new t_flash_block();
        public t_flash_block xref = new t_flash_block();
        public t_flash_block trailer = new t_flash_block(); 
        public t_flash_block eof = new t_flash_block(); 
    }
}
