/*
 * Builds synthetic firmware images in temporary files and checks that Firmware reads the 18-byte
 * header and splits the remainder into 2054-byte flash pages, refusing any other image length.
 */
using System;
using System.IO;
using System.Text;
using brabevex.LinMonitor;
using Xunit;

namespace brabevex.Tests
{
    public class FirmwareTests
    {
        static string WriteImage(int length)
        {
            byte[] image = new byte[length];
            // Each byte becomes its file offset mod 251, so the tests can predict page contents
            // from the offset alone.
            for (int i = 0; i < image.Length; i++)
                image[i] = (byte)(i % 251);

            // Header layout: bytes 0-7 hold the zero-padded product id, 8-15 the DateTime ticks,
            // 16 the major version and 17 the minor version.
            Encoding.ASCII.GetBytes("LIN\0\0\0\0\0").CopyTo(image, 0);
            BitConverter.GetBytes(new DateTime(2020, 5, 17, 8, 30, 0).Ticks).CopyTo(image, 8);
            image[16] = 1;
            image[17] = 2;

            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void ImageGivesItsHeaderAndPages()
        {
            var firmware = new Firmware(WriteImage(18 + 2 * 2054));

            Assert.Equal("LIN", firmware.ProductId);
            Assert.Equal(new DateTime(2020, 5, 17, 8, 30, 0), firmware.DateTime);
            Assert.Equal(new Version(1, 2), firmware.Version);
            Assert.Equal(2, firmware.FlashPageCount);

            byte[] page = firmware.GetFlashPage(1);
            Assert.Equal(2054, page.Length);
            // Page 1 starts at offset 18 + 2054 = 2072, and 2072 % 251 = 64.
            Assert.Equal((byte)((18 + 2054) % 251), page[0]);
            Assert.Equal((byte)((18 + 2 * 2054 - 1) % 251), page[2053]);

            Assert.Throws<ArgumentException>(() => firmware.GetFlashPage(2));
        }

        [Fact]
        public void ImageOfAnotherSizeIsRefused()
        {
            // One byte beyond a whole page leaves the page area at 2055 bytes, which is not a
            // multiple of 2054.
            Assert.Throws<ArgumentException>(() => new Firmware(WriteImage(18 + 2054 + 1)));
        }
    }
}
