/*
 * Holds two 16-bit fields, a name and two variant slots, which start null.
 */
namespace ClueSync
{
    class t_template_header
    {
        public ushort fcs;	// 2
        public ushort length; //2
        public string name = ""; // up to ~54 symbols
        public s_template_variant[] variant = new s_template_variant[2];
    }
}
