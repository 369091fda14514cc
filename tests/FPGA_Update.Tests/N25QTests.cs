/*
 * Tests N25Q through the SLAB_USB_SPI wrapper: each test gets a handle for device index 0 from
 * Open, and the read test first seeds the shared static Flash[1] buffer whose bytes N25Q_Read is
 * expected to return.
 */
using System;
using System.Text;
using Xunit;

namespace FPGA_Update.Tests
{
    public class N25QTests
    {
        static IntPtr Open()
        {
            StringBuilder DevPath = new StringBuilder(260);
            IntPtr DeviceHandle = IntPtr.Zero;
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GetDevicePath(0, DevPath);
            // DeviceHandle stays IntPtr.Zero unless this call sets it through the ref argument.
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_OpenByDevicePath(DevPath.ToString(), ref DeviceHandle);
            return DeviceHandle;
        }

        [Fact]
        public void N25Q_Read_ReadsTheBytesAtTheGivenAddressOfTheSourceChip()
        {
            byte[] ucData = { 0x12, 0x34, 0x56, 0x78 };
            Buffer.BlockCopy(ucData, 0, SLAB_USB_SPI_DLL.SLAB_USB_SPI.Flash[1], 0x20, ucData.Length);
            byte[] ReadBuf = new byte[4];

            Assert.True(new N25Q().N25Q_Read(Open(), 0x20, 4, ReadBuf, 2, 0, 1, 1, 0));
            Assert.Equal(ucData, ReadBuf);
            // The read also leaves the static N25Q.NumAddrByte set to 4.
            Assert.Equal(4, N25Q.NumAddrByte);
        }

        [Fact]
        public void EEPROM_Setup_FailsWhenNoN25Q256AnswersOnTheChipSelect()
        {
            Assert.False(new N25Q().EEPROM_Setup(Open(), 2, 0, 1, 5, 0));
        }
    }
}
