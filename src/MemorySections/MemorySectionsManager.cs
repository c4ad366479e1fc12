/*
 * Manages one memory-mapped file of fixed capacity, created with a fresh name and backed by the
 * paging file, and hands out byte ranges of it as MemorySection objects. Free space is kept as
 * MemoryBlock ranges in a linked list sorted by offset. Alloc takes the first block that is big
 * enough, and Release puts a range back, merging it with adjacent free blocks. Live sections are
 * listed in _sections, so ReleaseAllSections can dispose them all and then recreate the mapping at
 * a new capacity. Disposing a MemorySection calls back into Release.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;


namespace PdfiumLiteWPFExtensions.MemorySections
{
    //Related Sample :  
    //   1.https://source.dot.net/#Microsoft.Windows.Themes/Windows/MemorySection.cs
    //   2.https://learn.microsoft.com/en-us/archive/msdn-magazine/2014/june/windows-with-c-writing-high-performance-image-viewer-for-net-windows-apps
    public class MemorySectionsManager : IDisposable
    {
        /// <summary>
        /// The mapping is reset before the free list because ResetFreeBlocksList reads the capacity
        /// that ResetMemoryMappedFile stores. With capacity 0 the only free block is (0, 0), so
        /// every Alloc throws InsufficientMemoryException.
        /// </summary>
        public MemorySectionsManager(int capacity)
        {
            this.ResetMemoryMappedFile(capacity);
            this.ResetFreeBlocksList();
        }

        public SafeHandle Handle { 
            get 
            { 
                return this.MemoryMappedFile.SafeMemoryMappedFileHandle; 
            } 
        }

        /// <summary>
        /// First fit: the free list is walked in offset order. A larger block is split, so its
        /// front part is returned and the node shrinks to the remainder; an exact match removes the
        /// node. Example: with free list [(0,100)], Alloc(30) returns (0,30) and leaves [(30,70)];
        /// a following Alloc(70) empties the list.
        /// </summary>
        public MemorySection Alloc(int size)
        {
            var freeBlock = MemoryBlock.Empty;


            for(var node = this._freeBlocksList.First; node != null; node = node.Next)
            {
                if (size < node.Value.Size)
                {
                    freeBlock = new MemoryBlock(node.Value.Offset, size);
                    node.Value = new MemoryBlock(node.Value.Offset + size, node.Value.Size - size);
                    break;
                }
                else if (size == node.Value.Size)
                {
                    freeBlock = node.Value;
                    this._freeBlocksList.Remove(node);
                    break;
                }
            }
            // A request larger than every free block leaves freeBlock at its Empty starting value;
            // so does a size of 0 taken from offset 0.
            if (freeBlock.IsEmpty)
            {
                throw new InsufficientMemoryException();
            }
            var section = new MemorySection(this, freeBlock);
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

        /// <summary>
        /// The list is swapped for an empty one before disposing, because each section's Dispose
        /// calls Release, which would otherwise change the list being iterated. With the new list
        /// empty, Release returns at once. The free list is then rebuilt as one block spanning the
        /// new capacity. The default capacity 0 drops the mapping, while an unchanged capacity
        /// keeps the existing mapping and handle.
        /// </summary>
        public void ReleaseAllSections(int newCapacity = 0)
        {
            if(newCapacity < 0)
            {
                throw new ArgumentOutOfRangeException("newCapacity should be greater or equals to zero!");
            }
            var sectionsTmp = this._sections;
            this._sections = new List<MemorySection>();
            foreach(var section in sectionsTmp)
            {
                section.Dispose();
            }
            this.ResetMemoryMappedFile(newCapacity);
            this.ResetFreeBlocksList();
        }
        /// <summary>
        /// rhs is the first free block starting after the released range, and lhs is the one before
        /// it, or the last block when none starts after. The range merges into lhs if lhs ends
        /// where it starts; otherwise it merges into rhs if it ends where rhs starts; otherwise it
        /// is inserted between them. Example: with free list [(0,10),(20,10)], releasing (10,10)
        /// grows lhs to (0,20), which now touches rhs, giving [(0,30)].
        /// </summary>
        internal void Release(MemorySection s)
        {
            // This is the case while ReleaseAllSections disposes its detached list; that method
            // rebuilds the free list itself afterwards.
            if(!this._sections.Any()) return;
            // s.Offset and s.Size are read here, so this has to run while the section is still
            // attached to this manager.
            var currentFreeBlock = new MemoryBlock(s.Offset, s.Size);
            var isUnmerged = true;
            LinkedListNode<MemoryBlock> rhs = null;
            LinkedListNode<MemoryBlock> lhs;

            //Find the insertion position. after insertion it will be   ( lhs -> currentFreeBlockNode -> rhs )
            for(var node = this._freeBlocksList.First; node != null; node = node.Next)
            {
                if(currentFreeBlock.Offset < node.Value.Offset)
                {
                    rhs = node;
                    break;
                }
            }
            lhs = rhs == null? this._freeBlocksList.Last : rhs.Previous;
            if (lhs != null)
            {
                if (lhs.Value.Offset + lhs.Value.Size == currentFreeBlock.Offset)
                {
                    lhs.Value = new MemoryBlock(lhs.Value.Offset, lhs.Value.Size + currentFreeBlock.Size);
                    isUnmerged = false;
                }
            }
            if (rhs != null && isUnmerged)
            {
                if (currentFreeBlock.Offset + currentFreeBlock.Size == rhs.Value.Offset)
                {
                    rhs.Value = new MemoryBlock(currentFreeBlock.Offset, rhs.Value.Size + currentFreeBlock.Size);
                    isUnmerged = false;
                }
            }
            // Merged with neither neighbour: the block is inserted between them on its own.
            if (isUnmerged)
            {
                if(lhs != null)
                {
                    this._freeBlocksList.AddAfter(lhs, currentFreeBlock);
                }
                else if(rhs != null)
                {
                    this._freeBlocksList.AddBefore(rhs, currentFreeBlock);
                }
                else
                {
                    this._freeBlocksList.AddFirst(currentFreeBlock);
                }

            }
            else if(rhs != null && lhs != null)
            {
                if (lhs.Value.Offset + lhs.Value.Size == rhs.Value.Offset)
                {
                    lhs.Value = new MemoryBlock(lhs.Value.Offset, lhs.Value.Size + rhs.Value.Size);
                    this._freeBlocksList.Remove(rhs);
                }
            }
                this._sections.Remove(s);
        }

        #region Dispose Pattern

        protected bool IsDisposed { get; private set;}

        /// <summary>
        /// Sections are released before the mapping goes away. ReleaseAllSections() with capacity 0
        /// already disposes the mapping and sets it to null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    this.ReleaseAllSections();
                    this.MemoryMappedFile?.Dispose();
                    
                }
                this.IsDisposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
        }
        #endregion

        /// <summary>
        /// The new block covers the whole current capacity, which is only correct when no section
        /// is in use.
        /// </summary>
        private void ResetFreeBlocksList()
        {
            this._freeBlocksList.Clear();
            this._freeBlocksList.AddFirst(new MemoryBlock(0, this.MemoryMappedFileCapacity));
        }

        private int MemoryMappedFileCapacity { get; set; }

        private MemoryMappedFile MemoryMappedFile { get; set; }
        
        /// <summary>
        /// A negative capacity throws, an unchanged one keeps the current mapping, and 0 leaves no
        /// mapping. Each new mapping gets a new GUID as its name, so it never opens an existing
        /// one.
        /// </summary>
        private void ResetMemoryMappedFile(int capacity)
        {
            if (capacity < 0) throw new ArgumentOutOfRangeException("Capacity value should be greater than zero!");
            if (this.MemoryMappedFileCapacity != capacity)
            {
                this.MemoryMappedFileCapacity = capacity;
                this.MemoryMappedFile?.Dispose();
                this.MemoryMappedFile = this.MemoryMappedFileCapacity != 0? MemoryMappedFile.CreateNew(Guid.NewGuid().ToString(), this.MemoryMappedFileCapacity) : null;
            }
        }

        /// <summary>
        /// Not readonly, because ReleaseAllSections replaces the list instead of clearing it.
        /// </summary>
        private List<MemorySection> _sections = new List<MemorySection>();
        private readonly LinkedList<MemoryBlock> _freeBlocksList = new LinkedList<MemoryBlock>();
    }
}
