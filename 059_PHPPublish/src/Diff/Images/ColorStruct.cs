/*
 * Holds one palette color as separate red, green, blue and alpha bytes.
 */
namespace PHP.Publish.Diff.Images
{
    public struct ColorStruct
    {
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte A
        {
            get; set;
        }
    }
}
