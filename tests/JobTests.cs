/*
 * Runs ProgFlash and SPI against an in-memory Bridge through its PortName, then compares the
 * Bridge's Flash pages with the file written or the pages read.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace spi_uart
{
    public class JobTests
    {
        [Fact]
        public void WriteJob_FromStartPage1_WritesFilePagesAtTheirOwnOffsets_AndZeroFillsTheTail()
        {
            Bridge bridge = new Bridge();
            byte[] file = new byte[2 * 528 + 100];
            new Random(1).NextBytes(file);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, file);

            // Start page 1 leaves page 0 erased: page 1 gets file bytes 528 to 1055.
            Program.ProgFlash(path, bridge.PortName, 1);
            File.Delete(path);

            byte[] erased = Enumerable.Repeat((byte)0xFF, 528).ToArray();
            Assert.Equal(erased, bridge.Flash[0]);
            Assert.Equal(file.Skip(528).Take(528), bridge.Flash[1]);
            // The file's last 100 bytes fill page 2, padded with 428 zeros to 528.
            Assert.Equal(file.Skip(1056).Concat(new byte[428]), bridge.Flash[2]);
            Assert.Equal(erased, bridge.Flash[3]);
        }

        [Fact]
        public void ReadJob_ReadPage_ReturnsThePage_ForALowAndATwoBytePageNumber()
        {
            Bridge bridge = new Bridge();
            Random random = new Random(2);
            foreach (byte[] page in bridge.Flash)
                random.NextBytes(page);

            SPI spi = new SPI(bridge.PortName);

            Assert.Equal(bridge.Flash[0], spi.at45_ReadPage(0));
            // Page 300 needs both bytes of the page number, unlike page 0.
            Assert.Equal(bridge.Flash[300], spi.at45_ReadPage(300));
        }
    }
}
