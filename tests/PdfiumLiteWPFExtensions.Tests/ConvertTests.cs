/*
 * Pins the conversions between points (72 per inch), DIPs (96 per inch) and device pixels at a
 * given dpi, expecting results in whole units to be cut toward zero.
 */
using Xunit;
using Convert = PdfiumLiteWPFExtensions.Utility.Convert;

namespace PdfiumLiteWPFExtensions.Tests
{
    public class ConvertTests
    {
        [Fact]
        public void ConversionsToWholeUnitsTruncate()
        {
            Assert.Equal(96, Convert.PointToPixel(72, 96));
            // 10 points are 13.33 pixels at 96 dpi, cut to 13; 1.9 DIPs give 1 pixel, and 1 DIP is
            // 0.75 points, cut to 0.
            Assert.Equal(13, Convert.PointToPixel(10, 96));
            Assert.Equal(13.0, Convert.PointToDip(10));
            Assert.Equal((13.0, 26.0), Convert.PointsToDips(10, 20));
            Assert.Equal(150, Convert.DipToPixel(100, 144));
            Assert.Equal(1, Convert.DipToPixel(1.9, 96));
            Assert.Equal(75, Convert.DipToPoint(100));
            Assert.Equal(0, Convert.DipToPoint(1));
            // PixelToDip keeps the fraction: 201 × 96 / 192 = 100.5.
            Assert.Equal(100.5, Convert.PixelToDip(201, 192));
        }
    }
}
