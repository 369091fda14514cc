// Stand-in for Silicon Labs' CP2130 USB-to-SPI library (SLAB_USB_SPI_DLL) and the hardware behind it:
// one bridge, whose SPI channels 0 and 1 each carry a Micron N25Q256 flash chip held in memory.
// The vendor's wrapper and SLAB_USB_SPI.dll replace this file to drive real boards.
using System;
using System.Text;

namespace SLAB_USB_SPI_DLL
{
    public enum SLAB_USB_SPI_API_Status
    {
        SLAB_USB_SPI_SUCCESS = 0,
        SLAB_USB_SPI_DEVICE_NOT_FOUND = 1
    }

    public static class SLAB_USB_SPI
    {
        public enum CP213x_GpioMode
        {
            PUSH_PULL_OUTPUT
        }

        const string DevicePath = "CP2130#0";
        const int FlashSize = 0x2000000;
        const byte SR_WEL = 0x02;

        // memory of the N25Q256 on each chip select channel, erased at the start
        public static readonly byte[][] Flash = { Erased(), Erased() };

        static readonly byte[] StatusRegister = new byte[2];
        static readonly bool[] FourByteAddress = new bool[2];
        static readonly byte[] GpioLevel = new byte[11];
        static readonly byte[] SpiControl = new byte[11];
        static byte Channel;

        static byte[] Erased()
        {
            byte[] ucMemory = new byte[FlashSize];
            for (int i = 0; i < FlashSize; i++)
            {
                ucMemory[i] = 0xFF;
            }
            return ucMemory;
        }

        /// <summary>
        /// The count is fixed at 1 in this stub; the real library reports how many CP2130 bridges
        /// are attached.
        /// </summary>
        public static int CP213x_GetNumDevices(ref uint numDevices)
        {
            numDevices = 1;
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        public static int CP213x_GetDevicePath(uint deviceIndex, StringBuilder path)
        {
            if (deviceIndex != 0)
            {
                return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_DEVICE_NOT_FOUND;
            }
            path.Clear().Append(DevicePath);
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        public static int CP213x_OpenByDevicePath(string path, ref IntPtr device)
        {
            if (path != DevicePath)
            {
                return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_DEVICE_NOT_FOUND;
            }
            device = new IntPtr(1);
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        /// <summary>
        /// In this stub, closing does nothing and the handle stays usable. The real library
        /// releases the opened device.
        /// </summary>
        public static int CP213x_Close(IntPtr device)
        {
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        public static int CP213x_SetGpioModeAndLevel(IntPtr device, byte index, byte mode, byte level)
        {
            GpioLevel[index] = level;
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        public static int CP213x_SetSpiControlByte(IntPtr device, byte channel, byte controlByte)
        {
            SpiControl[channel] = controlByte;
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        public static int CP213x_SetChipSelect(IntPtr device, byte channel, byte mode)
        {
            Channel = channel;
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        public static int CP213x_TransferWrite(IntPtr device, byte[] writeBuf, uint length, bool releaseBusAfterTransfer, uint timeoutMs, ref uint bytesTransferred)
        {
            return CP213x_TransferWriteRead(device, writeBuf, new byte[length], length, releaseBusAfterTransfer, timeoutMs, ref bytesTransferred);
        }

        // one SPI command, full duplex: readBuf[i] is what the chip puts out while writeBuf[i] goes in
        public static int CP213x_TransferWriteRead(IntPtr device, byte[] writeBuf, byte[] readBuf, uint length, bool releaseBusAfterTransfer, uint timeoutMs, ref uint bytesTransferred)
        {
            int n = (int)length;
            for (int i = 0; i < n; i++)
            {
                readBuf[i] = 0xFF;
            }
            if (Channel < Flash.Length && n > 0)
            {
                N25Q256_Command(Channel, writeBuf, readBuf, n);
            }
            bytesTransferred = length;
            return (int)SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS;
        }

        // every operation ends at once, so WIP stays 0
        static void N25Q256_Command(int channel, byte[] writeBuf, byte[] readBuf, int n)
        {
            byte[] ucMemory = Flash[channel];
            bool bWriteEnabled = (StatusRegister[channel] & SR_WEL) != 0;
            int nAddrByte = FourByteAddress[channel] ? 4 : 3;
            int udAddr = 0;
            for (int i = 1; i <= nAddrByte && i < n; i++)
            {
                udAddr = (udAddr << 8) | writeBuf[i];
            }
            udAddr &= FlashSize - 1;

            switch (writeBuf[0])
            {
                case 0x9F:  // RDID
                    byte[] ucId = { 0x20, 0xBA, 0x19 };
                    for (int i = 1; i < n && i <= ucId.Length; i++)
                    {
                        readBuf[i] = ucId[i - 1];
                    }
                    break;
                case 0x05:  // RDSR
                    for (int i = 1; i < n; i++)
                    {
                        readBuf[i] = StatusRegister[channel];
                    }
                    break;
                case 0x70:  // RFSR: ready, and the address mode; no error bit is ever set, so CLFSR 0x50 has nothing to clear
                    for (int i = 1; i < n; i++)
                    {
                        readBuf[i] = (byte)(0x80 | (FourByteAddress[channel] ? 0x01 : 0x00));
                    }
                    break;
                case 0x06:  // WREN
                    StatusRegister[channel] |= SR_WEL;
                    break;
                case 0x04:  // WRDI
                    StatusRegister[channel] &= unchecked((byte)~SR_WEL);
                    break;
                case 0x01:  // WRSR
                    if (bWriteEnabled && n > 1)
                    {
                        StatusRegister[channel] = (byte)(writeBuf[1] & 0xFC);
                    }
                    break;
                case 0xB7:  // enter 4-byte address mode
                    if (bWriteEnabled)
                    {
                        FourByteAddress[channel] = true;
                    }
                    break;
                // Erase and page program here ignore the block-protect bits that WRSR can set. A
                // real N25Q256 refuses to erase or program protected sectors.
                case 0xD8:  // SE: the 64 KiB sector holding the address
                    if (bWriteEnabled)
                    {
                        int udSector = udAddr & ~0xFFFF;
                        for (int i = 0; i < 0x10000; i++)
                        {
                            ucMemory[udSector + i] = 0xFF;
                        }
                        StatusRegister[channel] &= unchecked((byte)~SR_WEL);
                    }
                    break;
                case 0x02:  // PP: bits only go from 1 to 0, wrapping inside the 256-byte page
                    if (bWriteEnabled)
                    {
                        for (int i = 1 + nAddrByte; i < n; i++)
                        {
                            int udByte = (udAddr & ~0xFF) | ((udAddr + i - 1 - nAddrByte) & 0xFF);
                            ucMemory[udByte] &= writeBuf[i];
                        }
                        StatusRegister[channel] &= unchecked((byte)~SR_WEL);
                    }
                    break;
                case 0x03:  // READ
                    for (int i = 1 + nAddrByte; i < n; i++)
                    {
                        readBuf[i] = ucMemory[(udAddr + i - 1 - nAddrByte) & (FlashSize - 1)];
                    }
                    break;
            }
        }
    }
}
