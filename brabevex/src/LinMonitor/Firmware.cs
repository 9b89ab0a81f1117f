using System;
using System.Text;
using System.IO;

namespace brabevex.LinMonitor
{
    /// <summary>
    /// Represents an update file for the monitor's firmware.
    /// </summary>
    public class Firmware
    {
        /// <summary>
        /// Every byte after the header belongs to exactly one page of this size, so the image
        /// length must be 18 plus a multiple of it, e.g. 18 + 3 * 2054 = 6180 bytes gives three
        /// pages.
        /// </summary>
        internal const int FLASH_PAGE_SIZE = 2054;

        private const int LENGTH_PRODUCT_ID = 8;
        private const int LENGTH_DATE_TIME = 8;
        private const int LENGTH_VERSION = 2;
        /// <summary>
        /// The header is 18 bytes: product id at 0-7, time stamp at 8-15, version at 16-17.
        /// </summary>
        private const int LENGTH_HEADER = LENGTH_PRODUCT_ID + LENGTH_DATE_TIME + LENGTH_VERSION;

        private string m_path;
        private byte[] m_image;

        public Firmware(string path)
        {
            m_path = path;
            m_image = File.ReadAllBytes(path);

            // An image shorter than the header gives a negative remainder and is rejected too,
            // except one of exactly 18 bytes, which passes with zero pages.
            if ((m_image.Length - LENGTH_HEADER) % FLASH_PAGE_SIZE != 0)
            {
                throw new ArgumentException("The size of the firmware image is not valid.");
            }
        }

        /// <summary>
        /// Returns the path that was used to open this image.
        /// </summary>
        public string Path
        {
            get { return m_path; }
        }

        /// <summary>
        /// Returns the product ID stored in the image header.
        /// </summary>
        public string ProductId
        {
            get
            {
                // Padding NULs are stripped so a short id compares as plain text.
                return Encoding.ASCII.GetString(m_image, 0, LENGTH_PRODUCT_ID).Replace("\0", "");
            }
        }

        /// <summary>
        /// Returns the time stamp stored in the image header.
        /// </summary>
        public DateTime DateTime
        {
            get {
                // The eight bytes are read little-endian as a tick count; a value beyond the range
                // of DateTime makes the constructor throw.
                long ticks = m_image[8] |
                             (long)m_image[9] << 8 |
                             (long)m_image[10] << 16 |
                             (long)m_image[11] << 24 |
                             (long)m_image[12] << 32 |
                             (long)m_image[13] << 40 |
                             (long)m_image[14] << 48 |
                             (long)m_image[15] << 56;

                return new DateTime(ticks);
            }
        }

        /// <summary>
        /// Returns the version number stored in the image header.
        /// </summary>
        public Version Version
        {
            // Only major and minor are stored, one byte each, so both lie between 0 and 255.
            get { return new Version(m_image[16], m_image[17]); }
        }

        /// <summary>
        /// Returns the number of flash pages contained in the image.
        /// </summary>
        public int FlashPageCount
        {
            get
            {
                return (m_image.Length - LENGTH_HEADER) / FLASH_PAGE_SIZE;
            }
        }

        /// <summary>
        /// Returns an array of bytes from the image that represent a flash page.  The flash pages are zero indexed.
        /// </summary>
        /// <param name="index">The zero based index of the flash page to be retrieved.</param>
        /// <returns>The bytes from the image file that represent the flash page.</returns>
        /// <exception cref="ArgumentException">The requested flash page index does not exist within the firmware image.</exception>
        public byte[] GetFlashPage(int index)
        {
            // Negative indexes are not rejected here; they fail on the array access instead.
            if (index >= FlashPageCount)
            {
                throw new ArgumentException("The firmware image does not contain the specified flash page.");
            }

            byte[] data = new byte[FLASH_PAGE_SIZE];

            for (int i = 0; i < FLASH_PAGE_SIZE; i++)
            {
                // Page n starts at 18 + n * 2054, skipping the header.
                data[i] = m_image[(index * FLASH_PAGE_SIZE) + i + LENGTH_HEADER];
            }

            return data;
        }
    }
}
