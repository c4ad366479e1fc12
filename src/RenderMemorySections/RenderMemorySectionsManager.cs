/*
 * Sizes a MemorySectionsManager to hold one Bgr32 bitmap of the maximum width and height, and
 * allocates RenderMemorySection surfaces from it, each taking height times stride bytes. The
 * surfaces it hands out are tracked, so ReleaseAllSections can dispose them and resize or drop the
 * underlying mapping. A surface's Dispose calls back into Release, which returns its bytes to the
 * memory manager.
 */
using VELBELIO.Shared;
using VELBELIO.Shared.Win32;
using PdfiumLiteWPFExtensions.MemorySections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfiumLiteWPFExtensions.RenderMemorySections
{
    /*For rendering in memory instantly. */
    //https://learn.microsoft.com/en-us/archive/msdn-magazine/2014/june/windows-with-c-writing-high-performance-image-viewer-for-net-windows-apps
    public class RenderMemorySectionsManager : IDisposable
    {
        /// <summary>
        /// Capacity is the maximum height times the stride of the maximum width, so exactly one
        /// full-size bitmap fits, or several smaller ones share the space. Example: if the stride
        /// for 1000 pixels is 4000 bytes, 800 rows give a 3,200,000-byte mapping.
        /// </summary>
        public RenderMemorySectionsManager(int maxWidthPixels, int maxHeightPixels)
        {
            this.MaxWidthPixels = maxWidthPixels;
            this.MaxHeightPixels = maxHeightPixels;
            var stride = ImageUtils.GetStride(maxWidthPixels, this._format.BitsPerPixel);
            this._memorySectionsManager = new MemorySectionsManager(maxHeightPixels * stride);
        }

        public int MaxWidthPixels { get; private set; }

        public int MaxHeightPixels { get; private set; }


        /// <summary>
        /// Width and height are not checked against the maxima. The request fails with
        /// InsufficientMemoryException only when no free block has height × stride bytes.
        /// </summary>
        public RenderMemorySection Alloc(int widthPixel, int heightPixel)
        {
            var stride = ImageUtils.GetStride(widthPixel, this._format.BitsPerPixel);
            var memorySection = this._memorySectionsManager.Alloc(heightPixel * stride);
            var section = new RenderMemorySection(this, widthPixel, heightPixel, this._format, memorySection);
            try
            {
                this._sections.Add(section);
            }
            catch
            {
                section.Dispose();
                throw;
            }
            return section;
        }

        public void ReleaseAllSections()
        {
            this.ReleaseAllSections(0, 0);
        }

        /// <summary>
        /// The memory manager is reset first, which disposes every MemorySection and rebuilds its
        /// free list. The render surfaces are disposed afterwards, against an emptied _sections
        /// list, so their Release returns at once. Otherwise Release would read the Offset of
        /// MemorySections that are already detached, and that throws.
        /// </summary>
        public void ReleaseAllSections(int maxWidthPixels, int maxHeightPixels)
        {
            if (maxWidthPixels < 0) throw new ArgumentOutOfRangeException("maxWidthPixels should be greater or equals to zero!");
            if (maxHeightPixels < 0) throw new ArgumentOutOfRangeException("maxHeightPixels should be greater or equals to zero!");
            // Both at zero drops the mapping entirely; any other pair resizes it to the new
            // maximum bitmap.
            if (maxWidthPixels == 0 && maxHeightPixels == 0)
            {
                this.MaxWidthPixels = this.MaxHeightPixels = 0;
                this._memorySectionsManager.ReleaseAllSections(0);
            }
            else
            {
                this.MaxWidthPixels = maxWidthPixels;
                this.MaxHeightPixels = maxHeightPixels;

                var stride = ImageUtils.GetStride(this.MaxWidthPixels, this._format.BitsPerPixel);
                this._memorySectionsManager.ReleaseAllSections(this.MaxHeightPixels * stride);
            }
            var sectionsTmp = this._sections;
            this._sections = new List<RenderMemorySection>();
            foreach(var section in sectionsTmp)
            {
                section.Dispose();
            }
            
        }
        /// <summary>
        /// The early return covers ReleaseAllSections, whose list is already empty and whose memory
        /// blocks are already reclaimed.
        /// </summary>
        internal void Release(RenderMemorySection s)
        {
            if (!this._sections.Any()) return;
            this._sections.Remove(s);
            this._memorySectionsManager.Release(s.MemorySection);
        }

        #region Dispose Pattern

        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// Only the disposing path touches the memory manager; the finalizer path just marks the
        /// object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    this.ReleaseAllSections();
                    this._memorySectionsManager?.Dispose();
                    this._memorySectionsManager = null;
                }
                this.IsDisposed = true;
            }
        }

        ~RenderMemorySectionsManager()
        {
            this.Dispose(disposing: false);
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
        }


        #endregion

        private MemorySectionsManager _memorySectionsManager;

        /// <summary>
        /// Every surface uses Bgr32, so the same bits-per-pixel value feeds both the capacity and
        /// each allocation's stride.
        /// </summary>
        private readonly System.Windows.Media.PixelFormat _format = System.Windows.Media.PixelFormats.Bgr32;

        private List<RenderMemorySection> _sections = new List<RenderMemorySection>();
    }
}
