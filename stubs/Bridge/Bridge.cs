// Stand-in for the UART-to-SPI bridge board and the AT45 flash behind it, a device these machines
// lack. It opens a pseudo-terminal, whose other end spi_uart is given as its port, and answers the
// commands that SPI's at45_ methods send from a flash held in memory.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;


namespace spi_uart
{
    public class Bridge
    {
        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        FileStream master;

        /// <summary>
        /// The other end of the pseudo-terminal: the port name that spi_uart is given.
        /// </summary>
        public string PortName { get; }

        /// <summary>
        /// 8192 pages of 528 bytes, all 0xFF (erased) at the start.
        /// </summary>
        public byte[][] Flash { get; } = new byte[8192][];

        uint currentPage;
        byte[] kept = new byte[528];

        public Bridge()
        {
            for (int i = 0; i < Flash.Length; i++)
            {
                Flash[i] = new byte[528];
                Array.Fill(Flash[i], (byte)0xFF);
            }

            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("no pseudo-terminal: error " + Marshal.GetLastWin32Error());

            PortName = Marshal.PtrToStringAnsi(ptsname(fd));
            master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);

            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        static void Main(string[] args)
        {
            Bridge bridge = new Bridge();
            Console.WriteLine(bridge.PortName);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                byte cmd = ReadByte();

                if (cmd == 0x0C)
                {
                    // Page number, four bytes little-endian.
                    currentPage = ReadByte();
                    currentPage |= (uint)ReadByte() << 8;
                    currentPage |= (uint)ReadByte() << 16;
                    currentPage |= (uint)ReadByte() << 24;
                    Answer(new byte[] { 1 });
                }
                else if (cmd == 0x0E)
                {
                    // 528 bytes of page data, then their checksum high byte first.
                    for (int i = 0; i < kept.Length; i++)
                        kept[i] = ReadByte();
                    UInt16 crc16 = (UInt16)(ReadByte() << 8);
                    crc16 |= ReadByte();

                    Answer(new byte[] { (byte)(crc16 == CRC.CRC16(kept, kept.Length) ? 1 : 3) });
                }
                else if (cmd == 0x0D)
                {
                    Array.Copy(kept, Flash[currentPage], kept.Length);
                    currentPage++;
                    Answer(new byte[] { 1 });
                }
                else if (cmd == 0x14)
                {
                    // Page number high byte first; the page goes back with its checksum low byte first.
                    int page = ReadByte() << 8;
                    page |= ReadByte();

                    byte[] data = new byte[530];
                    Array.Copy(Flash[page], data, 528);
                    UInt16 crc16 = CRC.CRC16(Flash[page], 528);
                    data[528] = (byte)crc16;
                    data[529] = (byte)(crc16 >> 8);
                    Answer(data);
                }
            }
        }

        private byte ReadByte()
        {
            while (true)
            {
                try
                {
                    int b = master.ReadByte();
                    if (b >= 0)
                        return (byte)b;
                }
                catch (IOException)
                {
                }

                // spi_uart has closed the port, or not opened it yet: wait until it opens it again.
                Thread.Sleep(50);
            }
        }

        private void Answer(byte[] data)
        {
            try
            {
                master.Write(data, 0, data.Length);
            }
            catch (IOException)
            {
                // spi_uart closed the port before the answer went out.
            }
        }
    }
}
