/*
 * Wraps a serial port that carries a small command protocol to an SPI bridge. Single-byte commands
 * select and unselect the chip and exchange one SPI byte, and larger commands move a whole
 * 528-byte page guarded by a CRC-16. Each method first discards whatever input is waiting so that
 * the reply it reads belongs to its own command. Replies are read with blocking ReadByte calls.
 * The page methods catch any exception and report failure instead of throwing.
 */
using System;
using System.IO.Ports;


namespace spi_uart
{
    class SPI
    {
        SerialPort mySerialPort;
        private const byte CMD_TRANSFER = 0x03;
        private const byte CMD_SELECT_CHIP = 0x01;
        private const byte CMD_UNSELECT_CHIP = 0x02;

        /// <summary>
        /// The port opens immediately at 19200 baud with 8 data bits, no parity and one stop bit.
        /// Open throws if the port name is wrong or the port is busy.
        /// </summary>
        public SPI(String comport)
        {
            mySerialPort = new SerialPort(comport);

            mySerialPort.BaudRate = 19200;
            mySerialPort.Parity = Parity.None;
            mySerialPort.StopBits = StopBits.One;
            mySerialPort.DataBits = 8;
            mySerialPort.Handshake = Handshake.None;

            mySerialPort.Open();
        }

        /// <summary>
        /// Sends the transfer command and then the data byte, and returns the one byte the bridge
        /// sends back, which is the byte clocked in during that exchange.
        /// </summary>
        public byte Transfer(byte data)
        {
            mySerialPort.ReadExisting();

            byte[] buff = new byte[2];
            buff[0] = CMD_TRANSFER;
            buff[1] = data;

            mySerialPort.Write(buff, 0, 1);
            mySerialPort.Write(buff, 1, 1);

            return (byte)mySerialPort.ReadByte();
        }

        /// <summary>
        /// Sends 0x0E, then the buffer, then its CRC-16 with the high byte first. For a CRC of
        /// 0x1234, the bytes are 0x12 and then 0x34.
        /// </summary>
        public bool at45_WritePage(byte[] buff)
        {
            try
            {
                mySerialPort.ReadExisting();
                byte[] cmd = new byte[2];

                cmd[0] = 0x0E;
                mySerialPort.Write(cmd, 0, 1);
                mySerialPort.Write(buff, 0, buff.Length);

                UInt16 crc16 = CRC.CRC16(buff, buff.Length);
                cmd[0] = (byte)(crc16 >> 8);
                cmd[1] = (byte)crc16;
                mySerialPort.Write(cmd, 0, 1);
                mySerialPort.Write(cmd, 1, 1);

                // A reply of 1 means the page was accepted and is then committed with 0x0D, which
                // needs its own reply of 1. A first reply of 3 means the page was refused.
                int reply = mySerialPort.ReadByte();
                if (reply == 1)
                {
                    cmd[0] = 0x0D;
                    mySerialPort.Write(cmd, 0, 1);
                    if (mySerialPort.ReadByte() == 1)
                        return true;
                }
                else if (reply == 3)
                {
                    return false;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The page number goes out as four bytes with the low byte first, so 1024 is sent as 00 04
        /// 00 00. The call succeeds only if the reply is 1.
        /// </summary>
        public bool at45_SetPageNum(uint pn)
        {
            try
            {
                mySerialPort.ReadExisting();
                byte[] buff = new byte[6];

                buff[0] = 0x0C;
                mySerialPort.Write(buff, 0, 1);
                buff[0] = (byte)pn;
                buff[1] = (byte)(pn>>8);
                buff[2] = (byte)(pn>>16);
                buff[3] = (byte)(pn>>24);
                mySerialPort.Write(buff, 0, 4);

                if (mySerialPort.ReadByte() == 1)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The page number is sent with the high byte first, but the returned CRC is read with the
        /// low byte first, which is the reverse of the order at45_WritePage uses. A mismatch or any
        /// exception, including a port error, yields null.
        /// </summary>
        public byte[] at45_ReadPage(ushort page)
{
            byte[] data = new byte[528];

            try
            {
                mySerialPort.ReadExisting();
                byte[] buff = new byte[3];
                buff[0] = 0x14;
                buff[1] = (byte)(page >> 8);
                buff[2] = (byte)(page);
                mySerialPort.Write(buff, 0, 1);
                mySerialPort.Write(buff, 1, 1);
                mySerialPort.Write(buff, 2, 1);
                for (int i = 0; i < 528; i++)
                    data[i] = (byte)mySerialPort.ReadByte();

                UInt16 crc16;
                crc16  = (byte)mySerialPort.ReadByte();
                crc16 |= (UInt16)(mySerialPort.ReadByte() << 8);

                if (crc16 == CRC.CRC16(data, data.Length))
                    return data;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the command byte followed by a zero byte and discards the single reply byte, which
        /// keeps the input stream in step.
        /// </summary>
        public void ChipSelect()
        {
            mySerialPort.ReadExisting();
            
            byte[] buff = new byte[2];
            buff[0] = CMD_SELECT_CHIP;

            mySerialPort.Write(buff, 0, 2);
            mySerialPort.ReadByte();
        }

        public void ChipUnselect()
        {
            mySerialPort.ReadExisting();

            byte[] buff = new byte[2];
            buff[0] = CMD_UNSELECT_CHIP;
            
            mySerialPort.Write(buff, 0, 2);
            mySerialPort.ReadByte();
        }
    }
}
