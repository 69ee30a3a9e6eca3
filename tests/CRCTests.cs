/*
 * Checks CRC.CRC16 against a fixed value for the ASCII digits 1 to 9, the 0xFFFF result for zero
 * length, and that bytes past len are ignored.
 */
using System.Text;
using Xunit;

namespace spi_uart
{
    public class CRCTests
    {
        [Fact]
        public void CRC16_GivesSwappedModbusCheck_StartsAtFFFF_AndCountsOnlyLenBytes()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x374B, CRC.CRC16(check, check.Length));
            Assert.Equal(0xFFFF, CRC.CRC16(check, 0));

            byte[] longer = Encoding.ASCII.GetBytes("123456789XYZ");
            Assert.Equal(0x374B, CRC.CRC16(longer, 9));
        }
    }
}
