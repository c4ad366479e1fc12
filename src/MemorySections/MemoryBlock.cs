/*
 * Describes a byte range, as an offset and size, inside the mapping that MemorySectionsManager
 * divides up. The default value, exposed as Empty, has offset 0 and size 0 and stands for "no
 * block found".
 */
namespace PdfiumLiteWPFExtensions.MemorySections
{
    //Related Sample :  
    //   1.https://source.dot.net/#Microsoft.Windows.Themes/Windows/MemorySection.cs
    //   2.https://learn.microsoft.com/en-us/archive/msdn-magazine/2014/june/windows-with-c-writing-high-performance-image-viewer-for-net-windows-apps
    internal struct MemoryBlock
    {
        public static MemoryBlock Empty { get; } = new MemoryBlock();

        public MemoryBlock(int offset, int size)
        {
            this.Offset = offset;
            this.Size = size;
        }

        /// <summary>
        /// A zero-size block at offset 0 also counts as empty, since only the two numbers are
        /// compared.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return this.Offset == 0 && this.Size == 0;
            }
        }

        public int Offset { get; }
        public int Size { get; }
    }
}
