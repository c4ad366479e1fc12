/*
 * Represents one byte range handed out by a MemorySectionsManager. It pairs the manager's mapping
 * handle with the range's offset and size, so callers can place data in just that part. Dispose
 * gives the range back to the manager and then drops the manager reference. After that, every
 * property throws InvalidOperationException and further Dispose calls do nothing.
 */
using System;
using System.Runtime.InteropServices;


namespace PdfiumLiteWPFExtensions.MemorySections
{
    //Related Sample :  
    //   1.https://source.dot.net/#Microsoft.Windows.Themes/Windows/MemorySection.cs
    //   2.https://learn.microsoft.com/en-us/archive/msdn-magazine/2014/june/windows-with-c-writing-high-performance-image-viewer-for-net-windows-apps
    public class MemorySection : IDisposable
    {
        internal MemorySection(MemorySectionsManager memorySectionManager, MemoryBlock memoryBlock)
        {
            this._memorySectionManager = memorySectionManager;
            this._memoryBlock = memoryBlock;
        }

        /// <summary>
        /// The handle is the one for the whole mapping and is shared by every section of the same
        /// manager; Offset locates this block within it.
        /// </summary>
        public SafeHandle Handle { get { this.ThrowIfReleased(); return this._memorySectionManager.Handle; } }
        public int Offset { get { this.ThrowIfReleased();  return this._memoryBlock.Offset; } }
        public int Size { get { this.ThrowIfReleased(); return this._memoryBlock.Size; } }

        private void DetachFromManager()
        {
            this._memorySectionManager = null;
        }

        private void ThrowIfReleased()
        {
            if(this._memorySectionManager == null)
            {
                throw new InvalidOperationException("Memory section was released!");
            }
        }
        #region Dispose Pattern

        /// <summary>
        /// Release runs before detaching because the manager reads this section's Offset and Size,
        /// and those throw once the manager reference is null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposedValue)
            {
                if (disposing)
                {
                    this._memorySectionManager.Release(this);
                    this.DetachFromManager();
                }
                
                this._disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        #endregion

        private bool _disposedValue = false;
        private MemorySectionsManager _memorySectionManager;
        private readonly MemoryBlock _memoryBlock;
    }
}
