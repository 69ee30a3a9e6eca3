/*
 * Copies a whole serial flash into a file, or writes a file into it page by page, through the SPI
 * class, which talks to a bridge device over a serial port. Main picks the direction from the
 * arguments. ReadFlash asks for each 528-byte page and retries any page that comes back null.
 * ProgFlash sends the start page once, then pushes 528-byte pages and resends any page the device
 * refuses. The private helpers below drive the chip directly with select, byte-transfer and
 * unselect calls, and each begins with an unselect so that its command starts on a fresh chip
 * select.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.IO;


namespace spi_uart
{
    class Program
    {

        static void Main(string[] args)
{
            // With fewer than three arguments, the usage is printed and the program waits for a
            // key before exiting.
            if(args.Length < 3)
            {
                Console.WriteLine("please run the program with the following parameters:");
                Console.WriteLine("{0} A B C [D]", "spi_uart.exe");
                Console.WriteLine("A = path to the dump");
                Console.WriteLine("B = Com port name");
                Console.WriteLine("C = r (read) or w (write)");
                Console.WriteLine("D = Start page for writing (Optional)");
                Console.WriteLine("For example");
                Console.WriteLine("{0} dump.bin COM4 w 1024", "spi_uart.exe");
                Console.ReadKey();
                return;
            }

            string file = args[0];
            string port = args[1];
            string rw = args[2];
            // The start page is parsed only when exactly four arguments are given, and writing
            // otherwise begins at page 0. Reading ignores it. A non-numeric value makes
            // Convert.ToUInt32 throw before any port is opened.
            uint PageStart = (args.Length == 4) ?   Convert.ToUInt32(args[3]) : 0;


            if (rw == "w")
            {
                ProgFlash(file, port, PageStart);
            }
            else if (rw == "r")
            {
                ReadFlash(file, port);
            }
            else
            {
                Console.WriteLine("C = r (read) or w (write)");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Transfer complete!");
            Console.ReadKey();
        }

        private static void ReadFlash(string file, string port)
        {
            SPI spi = new SPI(port);

            byte[] b;
            byte[] arr = new byte[8192 * 528];
            int ctr = 0;
            // The buffer holds all 8192 pages of 528 bytes that the flash's 13-bit page numbers
            // address, and the loop reads each of them.
            for (int page = 0; page < arr.Length / 528; page++)
            {
                Thread.Sleep(100);
                // at45_ReadPage returns null when the checksum fails or the port throws; the page
                // is then read again, as ProgFlash sends a failed page again.
                b = spi.at45_ReadPage((ushort)page);
                if (b == null)
                {
                    Console.WriteLine("[ERR] Page: {0}, Read bytes: {1}", page, ctr);
                    page--;
                    continue;
                }

                for (int i = 0; i < b.Length; i++)
                    arr[ctr + i] = b[i];

                // Every successful read adds exactly 528 bytes to ctr, so ctr / 528 equals the
                // page just read.
                Console.WriteLine("[OK]  Page: {0}, Read bytes: {1}", ctr / 528, ctr);
                ctr += b.Length;
            }

            // Nothing is saved until all 8192 pages are read, so the whole 4,325,376-byte image is
            // held in memory and an interrupted read leaves no file.
            File.WriteAllBytes(file, arr);
        }

        internal static void ProgFlash(string p_file, string port, uint PageStart)
        {
            SPI spi = new SPI(port);

            byte[] file = File.ReadAllBytes(p_file);
            // The same number serves as the flash page and as the index into the file. With start
            // page 2, writing begins at file byte 1056, so the file bytes before it are never
            // sent.
            uint page = PageStart;

            // at45_WritePage carries no page number, so this call is the only place where the
            // target page is sent.
            spi.at45_SetPageNum(page);

            byte[] buff = new byte[528];

            while (page * 528 < file.Length)
            {

                // For a 1000-byte file, page 0 copies bytes 0 to 527. Page 1 fails this test
                // because 1056 > 1000, so it copies the 472 remaining bytes and pads 56 zeros. The
                // loop then stops because 1056 is not below 1000.
                if (page * 528 + 528 <= file.Length)
                {
                    for (int i = 0; i < 528; i++)
                        buff[i] = file[i + page * 528];
                }
                else
                {
                    int i = 0;
                    for (; i < file.Length - page * 528; i++)
                        buff[i] = file[i + page * 528];
                    for (; i < 528; i++)
                        buff[i] = 0;
                }

                Thread.Sleep(100);
                // A refused page leaves page unchanged, so the same buffer is sent again on the
                // next pass, without any limit on retries.
                if (spi.at45_WritePage(buff))
                {
                    // The written count is computed from page 0 even when a later start page was
                    // given.
                    Console.WriteLine("[OK]  Page: {0}, Written bytes: {1}, File size: {2}", page, (page + 1) * 528, file.Length);
                    page++;                    
                }
                else
                {
                    Console.WriteLine("[ERR] Page: {0}, Written bytes: {1}, File size: {2}", page, page * 528, file.Length);
                }

            }
        }

        private static bool ArrayComp(byte[] arr1, byte[] arr2, uint arr2Start)
        {
            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i + arr2Start])
                    return false;
            }

            return true;
        }

        
        /// <summary>
        /// Sends one of two opcodes (the first when buff is 1, the second for any other value),
        /// then four zero bytes, then lenght bytes of data beginning at index start.
        /// </summary>
        private static void BuffWrite(SPI spi, int buff, byte[] data, int start, int lenght)
        {
            spi.ChipUnselect();
            spi.ChipSelect();

            if (buff == 1)
                spi.Transfer(0x84);
            else
                spi.Transfer(0x87);
            spi.Transfer(0x00);
            spi.Transfer(0x00);
            spi.Transfer(0x00);
            spi.Transfer(0x00);
            for (int i = start; i < start + lenght; i++)
            {
                spi.Transfer(data[i]);
            }

            spi.ChipUnselect();
        }

        /// <summary>
        /// Follows the same frame as BuffWrite, then clocks out 528 bytes by sending zeros and
        /// keeping each byte that comes back.
        /// </summary>
        private static byte[] BuffRead(SPI spi, int buff)
        {
            byte[] arr = new byte[528];

            spi.ChipUnselect();
            spi.ChipSelect();

            if (buff == 1)
                spi.Transfer(0xD1);
            else
                spi.Transfer(0xD3);
            spi.Transfer(0x00);
            spi.Transfer(0x00);
            spi.Transfer(0x00);
            spi.Transfer(0x00);
            for (int i = 0; i < arr.Length; i++)
                arr[i] = spi.Transfer(0x00);

            spi.ChipUnselect();
            return arr;
        }

        /// <summary>
        /// Reads a single status byte and reports true only when its top bit (0x80) is set.
        /// </summary>
        private static bool MemoryIsReady(SPI spi)
        {
            spi.ChipUnselect();
            spi.ChipSelect();

            spi.Transfer(0xD7);
            byte status = spi.Transfer(0x00);

            spi.ChipUnselect();

            if ((status & 0x80) != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private static void BuffToMainMemory(SPI spi, int buff, uint page)
        {
             
            spi.ChipUnselect();
            spi.ChipSelect();

            if (buff == 1)
                spi.Transfer(0x83);
            else
                spi.Transfer(0x86);
            
            // The page number goes into bits 10 and up of a 24-bit address, with the low 10 bits
            // zero. For page 3, the result is 0x000C00, which is sent as 0x00, 0x0C, 0x00.
            page = page << 10;
            //address
            byte B2 = (byte)(page >> 16);
            byte B1 = (byte)(page >> 8);
            byte B0 = (byte)page;
            spi.Transfer(B2);
            spi.Transfer(B1);
            spi.Transfer(B0);

            spi.ChipUnselect();
        }

        private static void MainMemoryToBuff(SPI spi, int buff, uint page)
        {

            spi.ChipUnselect();
            spi.ChipSelect();

            if (buff == 1)
                spi.Transfer(0x53);
            else
                spi.Transfer(0x55);

            // The address uses the same layout as in BuffToMainMemory, with the page in bits 10
            // and up.
            page = page << 10;
            //address
            byte B2 = (byte)(page >> 16);
            byte B1 = (byte)(page >> 8);
            byte B0 = (byte)page;
            spi.Transfer(B2);
            spi.Transfer(B1);
            spi.Transfer(B0);

            spi.ChipUnselect();
        }

        private static byte[] StreamRead(SPI spi, int address, int len)
        {
            byte[] arr = new byte[len];

            spi.ChipUnselect();
            spi.ChipSelect();

            spi.Transfer(0x03);
            //StartAddress
            int page = address / 528;
            int offs = address % 528;
            byte t1 = (byte)(page >> 6);
            byte t2 = (byte)((page << 2) | (offs >> 8));
            byte t3 = (byte)(offs & 0xFF);
            spi.Transfer(t1);
            spi.Transfer(t2);
            spi.Transfer(t3);
            // One extra zero byte follows the address before the data bytes are clocked out.
            spi.Transfer(0x00);
            //Read
            for (int i = 0; i < arr.Length; i++)
                arr[i] = spi.Transfer(0x00);

            spi.ChipUnselect();
            return arr;
        }
    }
}
