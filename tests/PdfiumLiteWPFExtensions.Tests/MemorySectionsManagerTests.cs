/*
 * Checks MemorySectionsManager as a first-fit allocator over a fixed capacity. Alloc splits the
 * first free block that is large enough, and a released section merges with free neighbours so the
 * whole capacity can be taken again. Released sections refuse reads, and ReleaseAllSections drops
 * every section and starts over with a new capacity. Each test builds its own manager in a using
 * declaration so it is disposed at the end.
 */
using System;
using PdfiumLiteWPFExtensions.MemorySections;
using Xunit;

namespace PdfiumLiteWPFExtensions.Tests
{
    public class MemorySectionsManagerTests
    {
        [Fact]
        public void AllocTakesTheFirstFreeBlockThatFitsAndSplitsIt()
        {
            using var manager = new MemorySectionsManager(100);
            var first = manager.Alloc(10);
            manager.Alloc(20);
            first.Dispose();

            // Free now: [0, 10) and [30, 100).
            var small = manager.Alloc(4);
            var large = manager.Alloc(20);

            Assert.Equal((0, 4), (small.Offset, small.Size));
            Assert.Equal((30, 20), (large.Offset, large.Size));
            Assert.Equal(4, manager.Alloc(6).Offset);
        }

        [Fact]
        public void AllocOfExactlyAFreeBlockTakesTheWholeBlock()
        {
            using var manager = new MemorySectionsManager(100);
            manager.Alloc(40);

            // After Alloc(40) the only free block is [40, 100), exactly 60 bytes, so it is taken
            // whole and nothing remains for Alloc(1).
            var rest = manager.Alloc(60);

            Assert.Equal((40, 60), (rest.Offset, rest.Size));
            Assert.Throws<InsufficientMemoryException>(() => manager.Alloc(1));
        }

        [Fact]
        public void AllocThrowsWhenNoFreeBlockIsLargeEnough()
        {
            using var manager = new MemorySectionsManager(100);
            var first = manager.Alloc(30);
            manager.Alloc(30);
            // [30, 60) stays held, so the freed [0, 30) cannot join the free [60, 100).
            first.Dispose();

            // 70 bytes are free, but in blocks of 30 and 40.
            Assert.Throws<InsufficientMemoryException>(() => manager.Alloc(50));
        }

        [Theory]
        [InlineData(0, 1, 2)] // each release merges with its left neighbour, the last with both
        [InlineData(2, 1, 0)] // each release merges with its right neighbour
        [InlineData(0, 2, 1)] // the middle one closes the gap between two free blocks
        public void ReleaseMergesWithNeighbouringFreeBlocks(int firstReleased, int secondReleased, int lastReleased)
        {
            using var manager = new MemorySectionsManager(100);
            // Sections sit at [0, 10), [10, 20) and [20, 30) with [30, 100) free; after every
            // release order, all four pieces must join for Alloc(100) to succeed.
            var sections = new[] { manager.Alloc(10), manager.Alloc(10), manager.Alloc(10) };

            sections[firstReleased].Dispose();
            sections[secondReleased].Dispose();
            // With two released, one held section still splits the free space, so no single block
            // reaches 100 bytes.
            Assert.Throws<InsufficientMemoryException>(() => manager.Alloc(100));
            sections[lastReleased].Dispose();

            var whole = manager.Alloc(100);
            Assert.Equal((0, 100), (whole.Offset, whole.Size));
            Assert.Throws<InsufficientMemoryException>(() => manager.Alloc(1));
        }

        [Fact]
        public void ReleasedSectionCanNoLongerBeRead()
        {
            using var manager = new MemorySectionsManager(100);
            var section = manager.Alloc(10);

            section.Dispose();

            // Offset is read inside the lambda, so the exception from its getter is what
            // Assert.Throws catches.
            Assert.Throws<InvalidOperationException>(() => section.Offset);
        }

        [Fact]
        public void ReleaseAllSectionsStartsOverWithTheNewCapacity()
        {
            using var manager = new MemorySectionsManager(100);
            var old = manager.Alloc(50);

            manager.ReleaseAllSections(200);

            // A section taken before ReleaseAllSections fails like a disposed one.
            Assert.Throws<InvalidOperationException>(() => old.Offset);
            // The whole new capacity of 200 is one free block starting at 0, not the old 100.
            Assert.Equal(0, manager.Alloc(200).Offset);
            Assert.Throws<InsufficientMemoryException>(() => manager.Alloc(1));
        }

        [Fact]
        public void NegativeCapacityIsRejected()
        {
            // The constructor and ReleaseAllSections both reject a negative capacity.
            Assert.Throws<ArgumentOutOfRangeException>(() => new MemorySectionsManager(-1));
            using var manager = new MemorySectionsManager(100);
            Assert.Throws<ArgumentOutOfRangeException>(() => manager.ReleaseAllSections(-1));
        }
    }
}
