/*
 * Programs binary files into an SPI NOR flash through a CP213x USB-to-SPI bridge and reports
 * progress on WPF controls. N25Q_Flashing runs on a worker thread and calls N25Q_Write twice, once
 * for each chip-select pairing. Each N25Q_Write opens the file and runs EEPROM_Setup (GPIO levels,
 * SPI control, ID check, 4-byte address mode). It then clears block protection, erases as many 64
 * KB sectors from address 0 as the file needs, programs the file page by page, disables writes and
 * releases the GPIOs. Every flash command is a full-duplex CP213x transfer on the static
 * g_hUSBHandle, built in the shared static EepromWrBuf/EepromRdBuf and addressed with NumAddrByte
 * address bytes, so SPI_Interface_Init and EEPROM_Setup must run before any other flash call.
 * Labels, progress bars and the button are changed through their dispatchers so the worker thread
 * can update them.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using System.Windows.Controls;
using System.Threading;
using System.IO;

namespace FPGA_Update
{
    /// <summary>
    /// The transfer buffers, the handle, the address width and ReadFinished are static, so all
    /// instances share them and flash calls from two threads or instances must not overlap.
    /// </summary>
    public class N25Q
    {   /*--------------------------------------------------------------------
        Constant and type definitions
        --------------------------------------------------------------------*/
        public const int		WRITE_MAX_WAIT_MS				=	500;
        public const int		READ_MAX_WAIT_MS				=	1000;
        /// <summary>
        /// Timeout in milliseconds passed to every CP213x transfer call in this class, reads and
        /// writes alike.
        /// </summary>
        public const int		WRITEREAD_MAX_WAIT_MS			=	1000;

        //------------Mem Capacity-----------------//
        public const uint       FlashId			    			= 0x20BA19;
        /// <summary>
        /// The capacity figures agree with each other: 0x2000000 bytes = 32 MiB = 512 sectors ×
        /// 65536 = 8192 subsectors × 4096 = 131072 pages × 256. The *_bit values are the matching
        /// shifts (1 &lt;&lt; 16 = 65536, 1 &lt;&lt; 12 = 4096).
        /// </summary>
        public const int		FlashSize			    		=	0x2000000;	//	byte
        public const int		FlashSectorCount				=	512;
        public const int		FlashSectorSize					=	65536;		//	byte
        public const int		FlashSectorSize_bit				=	16;			//  bit
        public const int		FlashSubSectorCount				=	8192;
        public const int		FlashSubSectorSize				=	4096;		//	byte
        public const int		FlashSubSectorSize_bit			=	12;			//  bit
        public const int		FlashPageCount					=	131072;		//	amount of available pages
        public const int		FlashPageSize					=	256;		//	byte
        public const int		FlashOTPSize					=	64;			//	byte
        /// <summary>
        /// Used as the 0xFF filler byte clocked out after an opcode while the flash answers, for
        /// example the three bytes after RDID.
        /// </summary>
        public const int		FlashAddressMask				=	0xFF;

        /// <summary>
        /// These are the lengths of RDSR_WBuf and WREN_WBuf below. FlashReadStatusRegister and
        /// FlashWriteEnable pass them as transfer byte counts, so they must change together with
        /// those arrays.
        /// </summary>
        public const int		RDSR_WBufSize					=	0x02;
        public const int		WREN_WBufSize					=	0x01;
        public const byte 		EEPROM_NSS_MASK			       =	0x20;
        public const int		EEPROM_NSS_INDEX			  =	   2;
        public const byte 		EEPROM_NSS_DEASSERT	     	   =	0x020;
        public const byte       EEPROM_NSS_ASSERT              =	0x00;

        //priority to enter 4bit instruction : 
        //1st if flag status register bit(0) is 1 , 
        //2nd if nv status register bit(0) is 1
        //3rd if 4ABM bit(0) is 1 in status register
        public const uint		MEM_TYPE_N25Q8				=	0x20BB14;
        /// <summary>
        /// These are 24-bit JEDEC IDs in the form FlashReadDeviceIdentification assembles them,
        /// manufacturer byte first. EEPROM_Setup accepts only MEM_TYPE_N25Q256, which equals
        /// FlashId.
        /// </summary>
        public const uint		MEM_TYPE_N25Q16				=	0x20BB15;
        public const uint		MEM_TYPE_N25Q32				=	0x20BA16;
        public const uint		MEM_TYPE_N25Q64				=	0x20BA17;
        public const uint		MEM_TYPE_N25Q128			=	0x20BA18;
        public const uint		MEM_TYPE_N25Q256			=	0x20BA19;		//3--->4
        public const uint		MEM_TYPE_N25Q512_V3			=	0x20BA20;		//3--->4
        public const uint		MEM_TYPE_N25Q512_V18		=	0x20BB20;
        public const uint		MEM_TYPE_N25Q1G				=	0x20BA21;		//3--->4
        public const uint		MEM_TYPE_MICRON				=	0x20B000;
        public const uint		MEM_TYPE_MASK				=	0xFFF000;

        //--------------Instruction-- ---------------// 1
        //reset memory//
        public const byte		SPI_FLASH_INS_REN							=	0x66;
        public const byte		SPI_FLASH_INS_RMEM							=	0x99;
        //identification//
        public const byte		SPI_FLASH_INS_RDID							=	0x9F;
        public const byte		SPI_FLASH_INS_RDID_ALT						=	0x9E;
        public const byte       SPI_FLASH_INS_MULT_IO_RDID                  =   0xAF;
        public const byte       SPI_FLASH_INS_DISCOVER_PARAMETER            =   0x5A;
        //-------------Read Class-------------------//
        public const byte		SPI_FLASH_INS_READ							=	0x03;
        /// <summary>
        /// Several names share one value (0x0B, 0x3B and 0x6B each appear more than once).
        /// SPI_FLASH_INS_READ is the only read opcode issued here, via N25Q_Read.
        /// </summary>
        public const byte		SPI_FLASH_INS_FAST_READ						=	0x0B;
        public const byte		SPI_FLASH_INS_DOFR							=	0x3B;
        public const byte		SPI_FLASH_INS_DIOFR							=	0x0B;
        public const byte		SPI_FLASH_INS_DIOFR_ALT1					=	0x3B;
        public const byte		SPI_FLASH_INS_DIOFR_ALT2					=	0xBB;
        public const byte		SPI_FLASH_INS_QOFR							=	0x6B;
        public const byte		SPI_FLASH_INS_QIOFR							=	0x0B;
        public const byte		SPI_FLASH_INS_QIOFR_ALT1					=	0x6B;
        public const byte		SPI_FLASH_INS_QIOFR_ALT2					=	0xEB;

        //--------------Write Status--------------//
        public const byte       SPI_FLASH_INS_WREN                      =   0x06;
        /// <summary>
        /// WREN is sent before every status-register write, erase, page program, flag-register
        /// access and 4-byte mode entry. WRDI ends the write session at the end of N25Q_Write.
        /// </summary>
        public const byte       SPI_FLASH_INS_WRDI                      =   0x04;
        //-------------Status Register-------------//
        public const byte       SPI_FLASH_INS_RDSR                      =   0x05;
        public const byte       SPI_FLASH_INS_WRSR                      =   0x01;
        //-----------Lock Register-----------------//
        public const byte       SPI_FLASH_INS_RDLR                      =   0xE8;
        public const byte       SPI_FLASH_INS_CMD_WRLR                  =   0xE5;
        //-----------Flag Register-----------------//
        public const byte       SPI_FLASH_INS_RFSR                      =   0x70;
        public const byte       SPI_FLASH_INS_CLFSR                     =   0x50;
        //-----------Nonvolatile Register----------//
        public const byte       SPI_FLASH_INS_RDNVCR                    =   0xB5;
        public const byte       SPI_FLASH_INS_WRNVCR                    =   0xB1;
        //-----------Volatile Register-------------//
        public const byte       SPI_FLASH_INS_RDVCR                     =   0x85;
        public const byte       SPI_FLASH_INS_WRVCR                     =   0x81;
        public const byte       SPI_FLASH_INS_RDVECR                    =   0x65;
        public const byte       SPI_FLASH_INS_WRVECR                    =   0x61;

        //-------------Nvm Instruction--------------//
        //Program function//
        public const byte		SPI_FLASH_INS_PP							=	0x02;
        /// <summary>
        /// Page program is sent only as SPI_FLASH_INS_PP, and each PP transfer carries at most one
        /// 256-byte page of data.
        /// </summary>
        public const byte		SPI_FLASH_INS_DIPP							=	0xA2;
        public const byte		SPI_FLASH_INS_DIEPP							=	0x02;
        public const byte		SPI_FLASH_INS_DIEPP_ALT1					=	0xA2;
        public const byte		SPI_FLASH_INS_DIEPP_ALT2					=	0xD2;
        public const byte		SPI_FLASH_INS_QIPP							=   0x32;
        public const byte		SPI_FLASH_INS_QIEPP							=	0x02;
        public const byte		SPI_FLASH_INS_QIEPP_ALT1					=	0x32;
        public const byte		SPI_FLASH_INS_QIEPP_ALT2					=	0x38;
        public const byte		SPI_FLASH_INS_QIEPP_ALT3					=	0x12;
        //Erase function//
        public const byte		SPI_FLASH_INS_SSE							=	0x20;
        /// <summary>
        /// SE erases the 64 KB sectors used by N25Q_Write. SSE is used by FlashSubSectorErase for 4
        /// KB subsectors.
        /// </summary>
        public const byte		SPI_FLASH_INS_SE							=	0xD8;
        public const byte		SPI_FLASH_INS_DE							=	0xC4;
        public const byte       SPI_FLASH_INS_PER                           =   0x7A;
        public const byte       SPI_FLASH_INS_PES                           =   0x75;
        //Advanced OTP functions//
        public const byte		SPI_FLASH_INS_RDOTP							=	0x4B;
        public const byte		SPI_FLASH_INS_PROTP							=	0x42;
        //------------Reset 4Bit Addr Declare-------//
        public const byte		SPI_FLASH_4B_MODE_ENTER						=	0xB7;
        /// <summary>
        /// FlashEnter4ByteAddressMode sends the enter opcode. Afterwards the flag register bit
        /// SPI_FSR_ADDR_MODE tells EEPROM_Setup whether to build commands with 4 address bytes.
        /// </summary>
        public const byte		SPI_FLASH_4B_MODE_EXIT						=	0xE9;
        //-------------DPM Declare-----------------//
        public const byte		SPI_FLASH_INS_ENTERDPD						=	0xB9;
        public const byte           SPI_FLASH_INS_RELEASEDPD                    =   0xA8;

        // SPI Control register masks for N250 and XCF flash.
        public const uint		SPICR_EN								=	0x00000001;
        public const uint		SPICR_WP								=	0x00000002;
        public const uint		SPICR_HOLD								=	0x00000004;
        public const uint		SPICR_WRCLR								=	0x00000008;
        public const uint		SPICR_RDCLR								=	0x00000010;
        public const uint		SPICR_CS								=	0x00000020;

        public const uint		SPICR_RWOT								=	0x00000040;
        public const uint		SPICR_RWOTM								=	0x00000080;
        public const uint		SPICR_CPHA								=	0x00000100;
        public const uint		SPICR_CPOL								=	0x00000200;

        public const uint		SPICR_EMODE								=	0x00010000;
        public const uint		SPICR_DMODE								=	0x00020000;
        public const uint		SPICR_QMODE								=	0x00040000;
        public const uint		SPICR_4B								=	0x01000000;
        public const uint		SPI_NAND_EN								=	0x02000000;
        public const uint		SPICR_TRBYTES							=	0x00000C00;

        public const uint		SPISR_WRNE								=	0x00000004;
        public const uint		SPISR_RDNE								=	0x00000008;
        public const uint		SPISR_SPIBSY							=	0x00000010;
        public const uint		SPISR_WRFULL							=	0x00000020;
        public const uint		SPISR_RDFULL							=	0x00000040;
        public const uint		SPISR_DEVBSY							=	0x00000080;

        public const uint		SPI_SR1_WIP								=	0x00000001;
        public const uint		SPI_SR1_WEL								=	0x00000002;
        public const uint		SPI_SR1_BP0								=	0x00000004;
        public const uint		SPI_SR1_BP1								=	0x00000008;
        public const uint		SPI_SR1_BP2								=	0x00000010;
        public const uint		SPI_SR1_E_FAIL							=	0x00000020;
        public const uint		SPI_SR1_P_FAIL							=	0x00000040;
        public const uint		SPI_SR1_SRWD							=	0x00000080;

        /// <summary>
        /// These are status register bit positions. FlashLockSector computes BP3 (bit 6), TB (bit
        /// 5) and BP2..BP0 (bits 4..2) arithmetically instead of naming them, and the polling loops
        /// test WIP and WEL.
        /// </summary>
        public const byte		SPI_FLASH_SRWD							=	0x80;
        public const byte		SPI_FLASH_BP3							=	0x40;
        public const byte		SPI_FLASH_TB							=	0x20;
        public const byte		SPI_FLASH_BP2							=	0x10;
        public const byte		SPI_FLASH_BP1							=	0x08;
        public const byte		SPI_FLASH_BP0							=	0x04;
        public const byte		SPI_FLASH_WEL							=	0x02;
        public const byte		SPI_FLASH_WIP							=	0x01;

        /// <summary>
        /// These are flag status register bits. Erase and program routines report
        /// Flash_SectorProtected only when PROT is set together with ERASE or PROGRAM, and
        /// EEPROM_Setup reads ADDR_MODE to choose 3 or 4 address bytes.
        /// </summary>
        public const byte		SPI_FSR_PROG_ERASE_CTL					=	0x80;
        public const byte		SPI_FSR_ERASE_SUSP						=	0x40;
        public const byte		SPI_FSR_ERASE							=	0x20;
        public const byte		SPI_FSR_PROGRAM							=	0x10;
        public const byte		SPI_FSR_VPP								=	0x08;
        public const byte		SPI_FSR_PROG_SUSP						=	0x04;
        public const byte		SPI_FSR_PROT							=	0x02;
        public const byte		SPI_FSR_ADDR_MODE						=	0x01;

        /// <summary>
        /// The routines in this class return only Success, AddressInvalid, SectorNrInvalid,
        /// OperationOngoing, OperationTimeOut, ProgramFailed and SectorProtected. FlashDataRead
        /// reuses ProgramFailed for a failed read transfer.
        /// </summary>
        public enum ReturnType
        {
            Flash_Success = 0,
            Flash_AddressInvalid = 1,
            Flash_MemoryOverflow = 2,
            Flash_PageEraseFailed = 3,
            Flash_PageNrInvalid = 4,
            Flash_SubSectorNrInvalid = 5,
            Flash_SectorNrInvalid = 6,
            Flash_FunctionNotSupported = 7,
            Flash_NoInformationAvailable = 8,
            Flash_OperationOngoing = 9,
            Flash_OperationTimeOut = 10,
            Flash_ProgramFailed = 11,
            Flash_SectorProtected = 12,
            Flash_SectorUnprotected = 13,
            Flash_SectorProtectFailed = 14,
            Flash_SectorUnprotectFailed = 15,
            Flash_SectorLocked = 16,
            Flash_SectorUnlocked = 17,
            Flash_SectorLockDownFailed = 18,
            Flash_WrongType = 19
        };

        /*--------------------------------------------------------------------
        Global constants
        --------------------------------------------------------------------*/

        public const int USB_BUFSIZE = 1048576;                                        //!< 1 Megabyte
        public const int MAX_POLL_INTERVAL_MS = 10000;                                 //!< 10 seconds
        public const int MAX_TIMEOUT_MS = 300000;                                      //!< 5 minutes
        public const int DISPLAY_POLL_UPDATES = 1;                                     //!< Set to 1 to see poll data on the LCD
        public const int INCREASE_THREAD_PRIORITY = 0;                                 //!< Set to 1 for faster transfers
        public const int READ_TIMER_ID = 1;                                            //!< Windows API timer event
        public const int READ_TIMER_ELAPSE = 50;                                       //!< 50 ms

        public const byte PARTNUM_CP2130 = 0x1E;                                       //!< The internal part number of the CP2130

        public const int CP213x_NUM_GPIO = 11;                                         //!< CP2130 GPIO count
        public const int CP213x_INDEX_GPIO_0 = 0;                                      //!< CP2130 GPIO.0 index
        public const int CP213x_INDEX_GPIO_1 = 1;                                      //!< CP2130 GPIO.1 index
        public const int CP213x_INDEX_GPIO_2 = 2;                                      //!< CP2130 GPIO.2 index
        public const int CP213x_INDEX_GPIO_3 = 3;                                      //!< CP2130 GPIO.3 index
        public const int CP213x_INDEX_GPIO_4 = 4;                                      //!< CP2130 GPIO.4 index
        public const int CP213x_INDEX_GPIO_5 = 5;                                      //!< CP2130 GPIO.5 index
        public const int CP213x_INDEX_GPIO_6 = 6;                                      //!< CP2130 GPIO.6 index
        public const int CP213x_INDEX_GPIO_7 = 7;                                      //!< CP2130 GPIO.7 index
        public const int CP213x_INDEX_GPIO_8 = 8;                                      //!< CP2130 GPIO.8 index
        public const int CP213x_INDEX_GPIO_9 = 9;                                      //!< CP2130 GPIO.9 index
        public const int CP213x_INDEX_GPIO_10 = 10;                                    //!< CP2130 GPIO.10 index

        /// <summary>
        /// Each mask equals 1 &lt;&lt; its GPIO index, e.g. GPIO.10 → 0x0400.
        /// </summary>
        public const UInt16 CP213x_MASK_GPIO_0 = 0x0001;                               //!< CP2130 GPIO.0 bit mask
        public const UInt16 CP213x_MASK_GPIO_1 = 0x0002;                               //!< CP2130 GPIO.1 bit mask
        public const UInt16 CP213x_MASK_GPIO_2 = 0x0004;                               //!< CP2130 GPIO.2 bit mask
        public const UInt16 CP213x_MASK_GPIO_3 = 0x0008;                               //!< CP2130 GPIO.3 bit mask
        public const UInt16 CP213x_MASK_GPIO_4 = 0x0010;                               //!< CP2130 GPIO.4 bit mask
        public const UInt16 CP213x_MASK_GPIO_5 = 0x0020;                               //!< CP2130 GPIO.5 bit mask
        public const UInt16 CP213x_MASK_GPIO_6 = 0x0040;                               //!< CP2130 GPIO.6 bit mask
        public const UInt16 CP213x_MASK_GPIO_7 = 0x0080;                               //!< CP2130 GPIO.7 bit mask
        public const UInt16 CP213x_MASK_GPIO_8 = 0x0100;                               //!< CP2130 GPIO.8 bit mask
        public const UInt16 CP213x_MASK_GPIO_9 = 0x0200;                               //!< CP2130 GPIO.9 bit mask
        public const UInt16 CP213x_MASK_GPIO_10 = 0x0400;                              //!< CP2130 GPIO.10 bit mask

        // Chip Select is configured as push-pull output by default
        public const byte GPIO_FOR_TRANSFER_CMD = 0x01;

        // EEPROM command byte(s) send to EEPROM controller
        public const int EEPROM_MAX_BYTES = 192;

        /// <summary>
        /// These are scratch buffers for one command. Most methods allocate new arrays of the exact
        /// transfer length before each command, so the contents are valid only until the next flash
        /// call.
        /// </summary>
        static public byte[] EepromWrBuf = null;
        static public byte[] EepromRdBuf = null;
        /// <summary>
        /// These fixed buffers are reused for every status read and write enable and are never
        /// reallocated. RDSR_RBuf[1] receives the status byte.
        /// </summary>
        byte[] RDSR_WBuf = { SPI_FLASH_INS_RDSR, 0xFF };
        byte[] RDSR_RBuf = { 0xFF, 0xFF };
        byte[] WREN_WBuf = { SPI_FLASH_INS_WREN };

        /// <summary>
        /// Passed as the boolean release argument of every transfer (true when 1). N25Q_Write keeps
        /// it 0 while erasing and programming and sets it to 1 just before the final write-disable.
        /// </summary>
        public int RELEASE_AFTER_TRANSFER = 0;
        /// <summary>
        /// Cleared at the start of N25Q_Write and set to 1 by fs_FlashGenProgram once every page
        /// has been sent.
        /// </summary>
        static private volatile uint ReadFinished = 0;

        volatile uint timegap1 = 0;
        volatile uint timegap2 = 0;
        volatile uint checkStatusCnt = 0;
        /// <summary>
        /// Number of address bytes used when building erase, program and read commands.
        /// EEPROM_Setup sets it to 3, then to 4 if the flag register reports 4-byte mode. While it
        /// is still 0, the builders add no address bytes and send only the opcode (plus data for a
        /// program).
        /// </summary>
        public static byte NumAddrByte = 0;

        // LCD sleep delay
        public const int LCD_SLEEP_VALUE = 120;
        public static byte reg_status;
        /// <summary>
        /// Handle used by most private flash commands. SPI_Interface_Init stores it, so
        /// EEPROM_Setup must run before them.
        /// </summary>
        public static System.IntPtr g_hUSBHandle = System.IntPtr.Zero;
        /// <summary>
        /// Sets the CP213x SPI control byte for the chosen chip-select channel, then that channel's
        /// chip-select mode, and finally stores the handle in g_hUSBHandle. The handle is stored
        /// even when a library call reports an error.
        /// </summary>
        public static bool SPI_Interface_Init(System.IntPtr hUSBHandle,byte cs_index, byte spi_mode, byte cs_mode)
        {
            bool flag;
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetSpiControlByte(hUSBHandle, cs_index, spi_mode) != 0)
            {
                flag = false;
            }
            else
            {
                flag = true;
            }
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetChipSelect(hUSBHandle, cs_index, cs_mode) != 0)
            {
                flag = false;
            }
            else
            {
                flag = true;
            }
            g_hUSBHandle = hUSBHandle;
            return flag;
        }

        //N250 Flash 
        private bool FlashWriteEnable(bool bCheckStatus = true)
        {
            // Sends the single WREN byte as a write-only transfer. With bCheckStatus set, it then
            // polls the status register until WEL reads 1, counting polls in checkStatusCnt. It
            // returns false if the write or any status read fails. fs_FlashGenProgram passes false
            // to skip the polling before each page.
            bool retval = true;
            uint lNumBytesWritten = 0;

            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWrite(g_hUSBHandle, WREN_WBuf, WREN_WBufSize, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref lNumBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                return false;
            }
            else
            {
                // (~status & WEL) != 0 means WEL is still 0: status 0x00 keeps looping, while 0x02
                // or 0x03 ends the loop.
                if (bCheckStatus)
                {
                    byte ucStatusRegister = 0;
                    do
                    {
                        if (!FlashReadStatusRegister(ref ucStatusRegister)) return false;
                        checkStatusCnt++;
                    } while ((~ucStatusRegister & SPI_FLASH_WEL) != 0);
                }

                return retval;
            }
        }

        /// <summary>
        /// Sends WRDI as a one-byte exchange, then polls until WEL reads 0. The return value
        /// reflects only the WRDI transfer.
        /// </summary>
        private bool FlashWriteDisable()
        {
            bool retval = false;
            uint lNumBytesWritten = 1;
            EepromWrBuf = new byte[lNumBytesWritten];
            EepromRdBuf = new byte[lNumBytesWritten];

            uint transferred = 0;
            int ndx;
            for (ndx = 0; ndx < lNumBytesWritten; ndx++)
            {
                EepromWrBuf[ndx] = FlashAddressMask;
            }
            EepromWrBuf[0] = SPI_FLASH_INS_WRDI;

            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref transferred) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = false;
            }
            else
            {
                retval = true;
            }

            byte ucStatusRegister = 0;
            // Status read results are not checked here. If the first read fails, the byte stays 0
            // and the loop ends at once.
            do
            {
                FlashReadStatusRegister(ref ucStatusRegister);
            } while ((ucStatusRegister & SPI_FLASH_WEL) != 0);
            return retval;
        }

        /// <summary>
        /// Exchanges four bytes: RDID followed by three 0xFF fillers. The flash replies while the
        /// fillers go out, so EepromRdBuf[1..3] are assembled big-endian into a 24-bit ID; replies
        /// 0x20, 0xBA, 0x19 give 0x20BA19. The ID is assembled from the buffer even when the
        /// transfer fails, so callers must check the return value.
        /// </summary>
        public bool FlashReadDeviceIdentification(ref uint uwDeviceIdentification)
        {
            bool retval = false;
            uint lNumBytesWritten = 4;
            EepromWrBuf = new byte[lNumBytesWritten];
            EepromRdBuf = new byte[lNumBytesWritten];

            uint transferred = 0;
            int ndx;
            for (ndx = 0; ndx < lNumBytesWritten; ndx++)
            {
                EepromWrBuf[ndx] = FlashAddressMask;
            }
            EepromWrBuf[0] = SPI_FLASH_INS_RDID;
            if ((SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref transferred)) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = false;
            }
            else
            {
                retval = true;
            }
            uwDeviceIdentification = EepromRdBuf[1];
            uwDeviceIdentification = uwDeviceIdentification << 8;
            uwDeviceIdentification |= EepromRdBuf[2];
            uwDeviceIdentification = uwDeviceIdentification << 8;
            uwDeviceIdentification |= EepromRdBuf[3];
            return retval;
        }

        /// <summary>
        /// Performs a two-byte exchange of RDSR plus one filler. The status arrives in the second
        /// byte because the first byte is clocked in while the opcode goes out. On failure
        /// ucStatusRegister is left untouched, so callers that ignore the result keep their initial
        /// value.
        /// </summary>
        private bool FlashReadStatusRegister(ref byte ucStatusRegister)
        {
            uint uiBytesWritten = 0;

            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, RDSR_WBuf, RDSR_RBuf, RDSR_WBufSize, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                return false;
            }
            ucStatusRegister = RDSR_RBuf[1];

            return true;
        }

        /// <summary>
        /// Sends WREN (with WEL polling), then a write-only WRSR carrying the new byte, then waits
        /// for WIP to clear. The result reflects only the WRSR transfer, and FlashLockSector and
        /// FlashUnlockAllSector do not check it.
        /// </summary>
        private bool FlashWriteStatusRegister(byte ucStatusRegister)
        {
            bool retval = false;
            uint lNumBytesWritten = 2;
            EepromWrBuf = new byte[lNumBytesWritten];
            uint uiBytesWritten = 0;
            
            FlashWriteEnable();
            EepromWrBuf[0] = SPI_FLASH_INS_WRSR;
            EepromWrBuf[1] = ucStatusRegister;
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWrite(g_hUSBHandle, EepromWrBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = false;
            }
            else
            {
                retval = true;
            }
            WAIT_TILL_Instruction_EXECUTION_COMPLETE(1);
            return retval;
        }

        /// <summary>
        /// Polls IsFlashBusy back to back until WIP reads 0. A failed status read counts as idle,
        /// so a broken link ends the wait instead of holding it.
        /// </summary>
        private bool WAIT_TILL_Instruction_EXECUTION_COMPLETE(short second)
        {
            while (IsFlashBusy())
            { };
            return true;
        }

        /// <summary>
        /// Sends WREN first (with WEL polling), then a two-byte RFSR exchange. The flag byte is
        /// taken from EepromRdBuf[1], even when the transfer failed.
        /// </summary>
        private bool FlashReadFlagStatusRegister(ref byte ucFlagStatusRegister)
        {
            bool retval = false;
            uint lNumBytesWritten = 2;
            EepromWrBuf = new byte[lNumBytesWritten];
            EepromRdBuf = new byte[lNumBytesWritten];
            uint uiBytesWritten = 0;
            int ndx;
            for (ndx = 0; ndx < lNumBytesWritten; ndx++)
            {
                EepromWrBuf[ndx] = FlashAddressMask;
            }
            FlashWriteEnable();
            EepromWrBuf[0] = SPI_FLASH_INS_RFSR;
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = false;
            }
            else
            {
                retval = true;
            }
            ucFlagStatusRegister = EepromRdBuf[1];
            return retval;
        }

        /// <summary>
        /// Sends WREN, then the single CLFSR opcode on g_hUSBHandle. Erase and program routines
        /// call this right after reading the flags, so the next operation's check starts from
        /// cleared error bits.
        /// </summary>
        private bool FlashClearFlagStatusRegister()
        {
            bool retval = false;
            uint lNumBytesWritten = 1;
            EepromWrBuf = new byte[lNumBytesWritten];
            EepromRdBuf = new byte[lNumBytesWritten];
            uint uiBytesWritten = 0;
            int ndx;
            for (ndx = 0; ndx < lNumBytesWritten; ndx++)
            {
                EepromWrBuf[ndx] = FlashAddressMask;
            }
            FlashWriteEnable();
            EepromWrBuf[0] = SPI_FLASH_INS_CLFSR;
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = false;
            }
            else
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Reads the status register and returns the WIP bit. A failed read leaves the byte at 0,
        /// so it reports idle.
        /// </summary>
        private bool IsFlashBusy()
        {
            byte ucStatusRegister = 0;
            FlashReadStatusRegister(ref ucStatusRegister);
            if ((ucStatusRegister & SPI_FLASH_WIP) != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Works like IsFlashBusy but tests WEL, so it is true while writes are still enabled.
        /// </summary>
        private bool IsFlashWELBusy()
        {
            byte ucStatusRegister = 0;
            FlashReadStatusRegister(ref ucStatusRegister);
            if ((ucStatusRegister & SPI_FLASH_WEL) != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sets block protection for a power-of-two run of 64 KB sectors that starts at sector 0 or
        /// ends at the last sector. i is the first sector and j the count; j must be between 1 and
        /// 512. k becomes the TB bit, set when the run starts in the lower 256 sectors. n ends as
        /// log2(j) + 1 and is spread over BP3 (bit 3 of n) and BP2..BP0 (its low three bits).
        /// </summary>
        private ReturnType FlashLockSector(uint address, uint len)
        {
            byte l = 0;
            byte n, k;
            uint m, j, i;

            FlashWriteEnable();
            i = address / FlashSectorSize;
            j = len / FlashSectorSize;
            if (j == 0 || j > FlashSectorCount)
                return ReturnType.Flash_AddressInvalid;
            // && binds tighter than ||, so this rejects a run that neither starts at sector 0 nor
            // ends at sector 512, and any count that is not a power of two. For example, j = 3
            // gives 3 & 2 = 2 and is rejected.
            if ((i != 0) && (i + j != FlashSectorCount) || (j & (j - 1)) != 0)
                return ReturnType.Flash_AddressInvalid;
            if (((address / FlashSectorSize) < FlashSectorCount / 2)) k = 1; else k = 0;

            m = 1;
            for (n = 1; m <= FlashSectorCount; m *= 2, n++)
            {
                if (j == m)
                {
                    break;
                }
            }
            // Worked example: address 0 with len 0x40000 gives j = 4, k = 1 and n = 3, so l = 0x20
            // | 0x0C = 0x2C. A length of 0x2000000 gives j = 512 and n = 10, so l = 0x40 | 0x20 |
            // 0x08 = 0x68.
            l = (byte)((((n & 0x8) >> 3) << 6) | (k << 5) | ((n & 0x7) << 2));

            FlashWriteStatusRegister(l);
            return ReturnType.Flash_Success;
        }

        /// <summary>
        /// Writes 0 to the status register, clearing SRWD, BP3, TB and BP2..BP0 so that no sector
        /// is block-protected. N25Q_Write calls it before erasing. It returns success without
        /// checking the write.
        /// </summary>
        private ReturnType FlashUnlockAllSector()
        {
            byte l = 0;
            FlashWriteStatusRegister(l);
            return ReturnType.Flash_Success;
        }


        /// <summary>
        /// Returns the byte address of a 64 KB sector, sector &lt;&lt; 16; for example, sector 3 →
        /// 0x30000.
        /// </summary>
        private uint BlockOffset(uint uscSectorNr)
        {
            uint uwBlockOffset;
            uwBlockOffset = uscSectorNr << FlashSectorSize_bit;
            return uwBlockOffset;
        }

        /// <summary>
        /// Erases one 64 KB sector. It rejects sector numbers of 512 or more, and returns
        /// Flash_OperationOngoing without sending anything if WIP is already set. The command is SE
        /// plus the address big-endian in NumAddrByte bytes, and only NumAddrByte + 1 bytes are
        /// sent, so with 3-byte addressing slot 4 stays unsent. After WIP clears, it reads and then
        /// clears the flag register. Example: sector 300 in 4-byte mode is address 0x12C0000, sent
        /// as 0xD8, 0x01, 0x2C, 0x00, 0x00.
        /// </summary>
        private ReturnType FlashSectorErase(uint uscSectorNr)
        {
            uint lBytesWritten = 0;
            uint lAddressTemp;
            byte ucFlagStatusRegister = 0;
            if (uscSectorNr >= FlashSectorCount) return ReturnType.Flash_SectorNrInvalid;

            lAddressTemp = BlockOffset(uscSectorNr);

            if (IsFlashBusy()) return ReturnType.Flash_OperationOngoing;

            FlashWriteEnable();

            const uint FlashSectorEraseLength = 5;
            EepromWrBuf = new byte[FlashSectorEraseLength];
            EepromRdBuf = new byte[FlashSectorEraseLength];

            EepromWrBuf[0] = SPI_FLASH_INS_SE;
            if (3 == NumAddrByte)
            {
                EepromWrBuf[1] = (byte)(lAddressTemp >> 16);
                EepromWrBuf[2] = (byte)(lAddressTemp >> 8);
                EepromWrBuf[3] = (byte)lAddressTemp;
            }

            if (4 == NumAddrByte)
            {
                EepromWrBuf[1] = (byte)(lAddressTemp >> 24);
                EepromWrBuf[2] = (byte)(lAddressTemp >> 16);
                EepromWrBuf[3] = (byte)(lAddressTemp >> 8);
                EepromWrBuf[4] = (byte)lAddressTemp;
            }
            
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, (uint)(NumAddrByte + 1), RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref lBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                return ReturnType.Flash_OperationTimeOut;
            }
            WAIT_TILL_Instruction_EXECUTION_COMPLETE(1);
            FlashReadFlagStatusRegister(ref ucFlagStatusRegister);
            FlashClearFlagStatusRegister();
            // Both bits must be set to report protection; any other flag combination is returned
            // as success.
            if (((ucFlagStatusRegister & SPI_FSR_PROT) != 0) && ((ucFlagStatusRegister & SPI_FSR_ERASE) != 0))
                return ReturnType.Flash_SectorProtected;
            return ReturnType.Flash_Success;
        }

        /// <summary>
        /// Runs the same sequence as FlashSectorErase but with SSE on a 4 KB subsector. The number
        /// must be below 8192 and the address is n &lt;&lt; 12; for example, subsector 5 → 0x5000,
        /// sent as 0x00, 0x50, 0x00 with 3 address bytes.
        /// </summary>
        private ReturnType FlashSubSectorErase(uint uscSectorNr)    //32bits //24
        {
            uint FlashSectorEraseLength = 5;
            uint lBytesWritten = 0;
            uint lAddressTemp;
            byte ucFlagStatusRegister = 0;

            if (uscSectorNr >= FlashSubSectorCount) return ReturnType.Flash_SectorNrInvalid;
            lAddressTemp = (uscSectorNr << FlashSubSectorSize_bit);

            if (IsFlashBusy()) return ReturnType.Flash_OperationOngoing;

            FlashWriteEnable();
            EepromWrBuf = new byte[FlashSectorEraseLength];
            EepromRdBuf = new byte[FlashSectorEraseLength];

            EepromWrBuf[0] = SPI_FLASH_INS_SSE;
            if (3 == NumAddrByte)
            {
                EepromWrBuf[1] = (byte)(lAddressTemp >> 16);
                EepromWrBuf[2] = (byte)(lAddressTemp >> 8);
                EepromWrBuf[3] = (byte)lAddressTemp;
            }

            if (4 == NumAddrByte)
            {
                EepromWrBuf[1] = (byte)(lAddressTemp >> 24);
                EepromWrBuf[2] = (byte)(lAddressTemp >> 16);
                EepromWrBuf[3] = (byte)(lAddressTemp >> 8);
                EepromWrBuf[4] = (byte)lAddressTemp;
            }

            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, (uint)(NumAddrByte + 1), RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref lBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                return ReturnType.Flash_OperationTimeOut;
            }
            WAIT_TILL_Instruction_EXECUTION_COMPLETE(1);
            FlashReadFlagStatusRegister(ref ucFlagStatusRegister);
            FlashClearFlagStatusRegister();
            if (((ucFlagStatusRegister & SPI_FSR_PROT) != 0) && ((ucFlagStatusRegister & SPI_FSR_ERASE) != 0))
                return ReturnType.Flash_SectorProtected;
            return ReturnType.Flash_Success;
        }

        /// <summary>
        /// Sends WREN, then the 4-byte-mode entry opcode, then waits for WIP. The opcode goes out
        /// on the hUSBHandle argument, while WREN and the wait use g_hUSBHandle, so both must refer
        /// to the same device. EEPROM_Setup confirms the mode afterwards through the flag register.
        /// </summary>
        private bool FlashEnter4ByteAddressMode(System.IntPtr hUSBHandle)
        {
            bool retval = false;
            uint lNumBytesWritten = 1;
            EepromWrBuf = new byte[lNumBytesWritten];
            EepromRdBuf = new byte[lNumBytesWritten];
            uint uiBytesWritten = 0;

            for (int ndx = 0; ndx < lNumBytesWritten; ndx++)
            {
                EepromWrBuf[ndx] = FlashAddressMask;
            }
            FlashWriteEnable();
            EepromWrBuf[0] = SPI_FLASH_4B_MODE_ENTER;
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(hUSBHandle, EepromWrBuf, EepromRdBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = false;
            }
            else
            {
                retval = true;
            }
            WAIT_TILL_Instruction_EXECUTION_COMPLETE(1);

            return retval;
        }

        /// <summary>
        /// This overload sends CLFSR on the given handle and, unlike the other overload, sends no
        /// WREN before it.
        /// </summary>
        private bool FlashClearFlagStatusRegister(System.IntPtr hUSBHandle)
        {
            bool retval = false;
            uint lNumBytesWritten = 1;
            EepromWrBuf = new byte[lNumBytesWritten];
            EepromRdBuf = new byte[lNumBytesWritten];
            uint uiBytesWritten = 0;

            EepromWrBuf[0] = SPI_FLASH_INS_CLFSR;
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(hUSBHandle, EepromWrBuf, EepromRdBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = false;
            }
            else
            {
                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Programs up to one page from pArray starting at ArrayOffset, at udAddr, with a single PP
        /// transfer. The 261-byte buffer holds the opcode, up to four address bytes and 256 data
        /// bytes, so udNrOfElementsInArray must not exceed 256. FlashDataProgram splits its data so
        /// that each call stays inside one 256-byte page. Only the start address is range-checked,
        /// and a protection error from the flag register replaces the transfer result.
        /// </summary>
        private ReturnType FlashGenProgram(uint udAddr, byte[] pArray, uint ArrayOffset, uint udNrOfElementsInArray)
        {
            uint lNumBytesWritten = 0;
            uint uiBytesWritten = 0;
            byte ucFlagStatusRegister = 0;
           
            if (udAddr >= FlashSize)
                return ReturnType.Flash_AddressInvalid;
            if (IsFlashBusy()) return ReturnType.Flash_OperationOngoing;
            FlashWriteEnable();

            EepromWrBuf = new byte[FlashPageSize + 5];
            EepromRdBuf = new byte[FlashPageSize + 5];

            EepromWrBuf[lNumBytesWritten++] = SPI_FLASH_INS_PP;
            if (3 == NumAddrByte)
            {
                EepromWrBuf[lNumBytesWritten++] = (byte)(udAddr >> 16);
                EepromWrBuf[lNumBytesWritten++] = (byte)(udAddr >> 8);
                EepromWrBuf[lNumBytesWritten++] = (byte)udAddr;
            }

            if (4 == NumAddrByte)
            {
                EepromWrBuf[lNumBytesWritten++] = (byte)(udAddr >> 24);
                EepromWrBuf[lNumBytesWritten++] = (byte)(udAddr >> 16);
                EepromWrBuf[lNumBytesWritten++] = (byte)(udAddr >> 8);
                EepromWrBuf[lNumBytesWritten++] = (byte)udAddr;
            }

            // Data follows the header directly, so the header length (1, 4 or 5 bytes) decides
            // where the copy lands.
            Buffer.BlockCopy(pArray, (int)ArrayOffset, EepromWrBuf, (int)lNumBytesWritten, (int)udNrOfElementsInArray);
            lNumBytesWritten += udNrOfElementsInArray;
            ReturnType retval;
            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, lNumBytesWritten, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = ReturnType.Flash_ProgramFailed;
            }
            else
            {
                retval = ReturnType.Flash_Success;
            }
            WAIT_TILL_Instruction_EXECUTION_COMPLETE(1);
            FlashReadFlagStatusRegister(ref ucFlagStatusRegister);
            FlashClearFlagStatusRegister();
            if (((ucFlagStatusRegister & SPI_FSR_PROT) != 0) && ((ucFlagStatusRegister & SPI_FSR_PROGRAM) != 0))
                return ReturnType.Flash_SectorProtected;
            return retval;
        }

        /// <summary>
        /// Programs the whole file from flash address 0 upward: each PP command's address is the
        /// file offset Src, and udAddr is only range-checked (N25Q_Write passes 0). Each pass puts
        /// up to 256 file bytes after the header, sends WREN, writes the page, waits for WIP to
        /// clear and updates the progress bar. The flag register is checked once, after the last
        /// page, so a protection error is reported for the run as a whole.
        /// </summary>
        private ReturnType fs_FlashGenProgram(uint udAddr, FileStream fs, ProgressBar pbr)
        {
            uint uiBytesWritten = 0;
            byte ucFlagStatusRegister = 0;

            if (udAddr >= FlashSize)
                return ReturnType.Flash_AddressInvalid;
            if (IsFlashBusy()) return ReturnType.Flash_OperationOngoing;

            byte[] WriteBuffer = new byte[FlashPageSize + 6];
            uint Length = 0;
            // The progress maximum counts whole pages, so a 600-byte file gives 2. The last update
            // divides Src (then the file length) by 256, so it also shows 2.
            SetProcMaxValue(pbr, (int)(fs.Length / FlashPageSize));
            for (uint Src = 0; Src < fs.Length; )
            {
                Length = 0;
                WriteBuffer[Length++] = SPI_FLASH_INS_PP;
                if (3 == NumAddrByte)
                {
                    WriteBuffer[Length++] = (byte)(Src >> 16);
                    WriteBuffer[Length++] = (byte)(Src >> 8);
                    WriteBuffer[Length++] = (byte)Src;
                }
                else if (4 == NumAddrByte)
                {
                    WriteBuffer[Length++] = (byte)(Src >> 24);
                    WriteBuffer[Length++] = (byte)(Src >> 16);
                    WriteBuffer[Length++] = (byte)(Src >> 8);
                    WriteBuffer[Length++] = (byte)Src;
                }
                // Because of the strict <, a final chunk of exactly 256 bytes goes through the
                // else branch. A 600-byte file is sent as 256, 256 and 88 bytes (Src 0 → 256 → 512
                // → 600). A 512-byte file sends its second page through else.
                if ((Src + FlashPageSize) < fs.Length)
                {
                    fs.Read(WriteBuffer, (int)Length, FlashPageSize);
                    Length += FlashPageSize;
                    Src += FlashPageSize;
                }
                else
                {
                    fs.Read(WriteBuffer, (int)Length, (int)(fs.Length - Src));
                    Length += (uint)(fs.Length - Src);
                    Src += (uint)(fs.Length - Src);
                }

                // WREN precedes every page, with bCheckStatus false so that no status reads come
                // between it and the PP transfer.
                FlashWriteEnable(false);

                if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWrite(g_hUSBHandle, WriteBuffer, Length, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref uiBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
                {
                    return ReturnType.Flash_ProgramFailed;
                }
                WAIT_TILL_Instruction_EXECUTION_COMPLETE(1);
                SetProcValue(pbr, (int)(Src/FlashPageSize));
            }
            ReadFinished = 1;
            WAIT_TILL_Instruction_EXECUTION_COMPLETE(1);
            FlashReadFlagStatusRegister(ref ucFlagStatusRegister);
            FlashClearFlagStatusRegister();
            if (((ucFlagStatusRegister & SPI_FSR_PROT) != 0) && ((ucFlagStatusRegister & SPI_FSR_PROGRAM) != 0))
                return ReturnType.Flash_SectorProtected;
            return ReturnType.Flash_Success;
        }

        /// <summary>
        /// Splits a buffer at 256-byte page boundaries, programs each piece with FlashGenProgram
        /// and stops at the first failure. ndx first holds the bytes left in the starting page, 256
        /// - (udAddr &amp; 0xFF). The mask with 0xFF turns an aligned address's 256 into 0, which
        /// skips the partial-page step.
        /// </summary>
        private ReturnType FlashDataProgram(uint udAddr, byte[] pArray, uint udNrOfElementsInArray)
        {
            ReturnType retval = ReturnType.Flash_Success;
            uint ndx;

            FlashWriteEnable();
            if (retval != ReturnType.Flash_Success) return retval;

            ndx = FlashPageSize - (udAddr & 0xFF);
            ndx &= 0xFF;

            // Example: udAddr 0x1F0 with 300 bytes writes 16 bytes to 0x1F0..0x1FF, then one page
            // at 0x200 (272 < 300), then the last 28 bytes at 0x310. With only 10 bytes, ndx is
            // clamped to 10 and a single call does everything.
            if (ndx > udNrOfElementsInArray) ndx = udNrOfElementsInArray;

            if (ndx != 0)
            {
                retval = FlashGenProgram(udAddr, pArray, 0, ndx);
                if (ReturnType.Flash_Success != retval) return retval;
            }

            while (ndx + FlashPageSize < udNrOfElementsInArray)
            {
                retval = FlashGenProgram(udAddr + ndx, pArray, ndx, FlashPageSize);
                if (ReturnType.Flash_Success != retval) return retval;
                ndx += FlashPageSize;
            }

            // This writes whatever the loop left, including a full final page. An aligned 512-byte
            // buffer is written as one page in the loop and one page here.
            if (udNrOfElementsInArray > ndx)
                retval = FlashGenProgram(udAddr + ndx, pArray, ndx, udNrOfElementsInArray - ndx);

            return retval;
        }

        /// <summary>
        /// Reads udNrOfElementsToRead bytes at udAddr in one exchange: opcode, address bytes, then
        /// one filler per wanted byte, zero from the fresh array. The data follows the header in
        /// EepromRdBuf; with 3-byte addressing, 100 bytes need a 104-byte exchange and are copied
        /// from index 4. The 261-byte buffers limit one call to 256 bytes with 4 address bytes or
        /// 257 with 3. The data is copied even when the transfer failed.
        /// </summary>
        private ReturnType FlashDataRead(uint udAddr, byte[] ucpElements, uint udNrOfElementsToRead, byte insInstruction)
        {
            uint udNrOfElementsWrote = 0;
            uint lNumBytesWritten = 0;
            ReturnType retval = ReturnType.Flash_Success;

            if (udAddr >= FlashSize)
                return ReturnType.Flash_AddressInvalid;
            EepromWrBuf = new byte[FlashPageSize + 5];
            EepromRdBuf = new byte[FlashPageSize + 5];

            EepromWrBuf[udNrOfElementsWrote++] = insInstruction;
            if (3 == NumAddrByte)
            {
                EepromWrBuf[udNrOfElementsWrote++] = (byte)(udAddr >> 16);
                EepromWrBuf[udNrOfElementsWrote++] = (byte)(udAddr >> 8);
                EepromWrBuf[udNrOfElementsWrote++] = (byte)udAddr;
            }

            if (4 == NumAddrByte)
            {
                EepromWrBuf[udNrOfElementsWrote++] = (byte)(udAddr >> 24);
                EepromWrBuf[udNrOfElementsWrote++] = (byte)(udAddr >> 16);
                EepromWrBuf[udNrOfElementsWrote++] = (byte)(udAddr >> 8);
                EepromWrBuf[udNrOfElementsWrote++] = (byte)udAddr;
            }

            udNrOfElementsWrote += udNrOfElementsToRead;

            if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_TransferWriteRead(g_hUSBHandle, EepromWrBuf, EepromRdBuf, udNrOfElementsWrote, RELEASE_AFTER_TRANSFER == 1, WRITEREAD_MAX_WAIT_MS, ref lNumBytesWritten) != (int)SLAB_USB_SPI_DLL.SLAB_USB_SPI_API_Status.SLAB_USB_SPI_SUCCESS)
            {
                retval = ReturnType.Flash_ProgramFailed;
            }
            else
            {
                retval = ReturnType.Flash_Success;
            }

            Buffer.BlockCopy(EepromRdBuf, (int)(udNrOfElementsWrote - udNrOfElementsToRead), ucpElements, 0, (int)udNrOfElementsToRead);
            return retval;
        }

        /// <summary>
        /// Prepares one flash for access. It drives PROG_B low and sets both chip-select GPIOs as
        /// push-pull outputs, with GPIO_4 following CS1_Level and GPIO_3 following CS2_Level. It
        /// configures SPI on SPI_CS_SiLab_1 when CS1_Level is 0, otherwise on SPI_CS_SiLab_2. It
        /// then reads the ID; any ID other than MEM_TYPE_N25Q256 returns false.
        /// </summary>
        public bool EEPROM_Setup(System.IntPtr hUSBHandle,byte PROG_B, byte SPI_CS_SiLab_1, byte CS1_Level, byte SPI_CS_SiLab_2, byte CS2_Level)
        {
            // 1. Activation of SPI interface
            // PROG_B = 1 is default level, assert raw EEPROM reset control
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, PROG_B, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, 0);

            // Assert slave select (NSS) through GPIOs; output high level to EEPROM controller
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, SPI_CS_SiLab_1, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS1_Level);
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, CP213x_INDEX_GPIO_4, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS1_Level);
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, SPI_CS_SiLab_2, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS2_Level);
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, CP213x_INDEX_GPIO_3, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS2_Level);

            // In N25Q_Flashing, the first pass (CS1_Level 1) configures channel SPI_CS_SiLab_2 and
            // the second pass (CS1_Level 0) configures SPI_CS_SiLab_1. 0x08 and 0x02 go unchanged
            // to the library.
            bool retval = SPI_Interface_Init(hUSBHandle, CS1_Level==0 ? SPI_CS_SiLab_1 : SPI_CS_SiLab_2, 0x08, 0x02);

            if (!retval)
                return retval;

            uint uwDeviceIdentification = 0;
            retval &= FlashReadDeviceIdentification(ref uwDeviceIdentification);
            if (uwDeviceIdentification == MEM_TYPE_N25Q256)
            {
                // Commands are built with 3 address bytes until the flag register confirms 4-byte
                // mode; if it does not, they stay at 3.
                NumAddrByte = 3;
                retval = FlashEnter4ByteAddressMode(hUSBHandle);
                if (!retval)
                    return retval;
                else
                {
                    byte ucFlagStatusRegister = 0;
                    // This flag read also sends WREN first, on g_hUSBHandle.
                    FlashReadFlagStatusRegister(ref ucFlagStatusRegister);
                    if ((ucFlagStatusRegister & SPI_FSR_ADDR_MODE) != 0)
                        NumAddrByte = 4;
                }
            }
            else
            {
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Drives PROG_B high and sets the chip-select GPIOs and their followers to the given
        /// levels; N25Q_Write passes 1 for both. It returns true without checking any GPIO call.
        /// </summary>
        public bool EEPROM_Release(System.IntPtr hUSBHandle,byte PROG_B, byte SPI_CS_SiLab_1, byte CS1_Level, byte SPI_CS_SiLab_2, byte CS2_Level)
        {
            // 1. Activation of SPI interface
            // PROG_B = 1 is default level, assert raw EEPROM reset control
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, PROG_B, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, 1);

            // Deassert slave select (NSS) through GPIOs; output high level to EEPROM controller
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, SPI_CS_SiLab_1, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS1_Level);
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, CP213x_INDEX_GPIO_4, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS1_Level);
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, SPI_CS_SiLab_2, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS2_Level);
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_SetGpioModeAndLevel(hUSBHandle, CP213x_INDEX_GPIO_3, (byte)SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GpioMode.PUSH_PULL_OUTPUT, CS2_Level);
            return true;
        }

        /// <summary>
        /// Worker-thread entry point; obj must be an OptInfo. It disables the flash button, writes
        /// SourceBinFile with CS1_Level 1 and CS2_Level 0, then SinkBinFile with the levels
        /// swapped, stopping at the first failure. Every exit re-enables the button and closes the
        /// device handle, so the handle cannot be used again after this call.
        /// </summary>
        public void N25Q_Flashing(Object obj)
        {
            FPGA_Update.OptInfo Argu = obj as FPGA_Update.OptInfo;
            SetButtonStatus(Argu.Flash_Button, false);

            byte PROG_B = 2;
            byte SPI_CS_SiLab_1 = 0;
            byte CS1_Level = 1;
            byte SPI_CS_SiLab_2 = 1;
            byte CS2_Level = 0;
            if (!N25Q_Write(Argu.DevHandle, Argu.SourceBinFile, Argu.sourcePbar, Argu.sourceLb, PROG_B, SPI_CS_SiLab_1, CS1_Level, SPI_CS_SiLab_2, CS2_Level))
            {
                SetButtonStatus(Argu.Flash_Button, true);
                SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_Close(Argu.DevHandle);
                return;
            }
            
            PROG_B = 2;
            SPI_CS_SiLab_1 = 0;
            CS1_Level = 0;
            SPI_CS_SiLab_2 = 1;
            CS2_Level = 1;
            if (!N25Q_Write(Argu.DevHandle,Argu.SinkBinFile, Argu.sinkPbar, Argu.sinkLb, PROG_B, SPI_CS_SiLab_1, CS1_Level, SPI_CS_SiLab_2, CS2_Level))
            {
                SetButtonStatus(Argu.Flash_Button, true);
                SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_Close(Argu.DevHandle);
                return;
            }
            SetButtonStatus(Argu.Flash_Button, true);
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_Close(Argu.DevHandle);
        }
        
        delegate void SetValueCallback(int value);
        /// <summary>
        /// Sets the label's content on the label's own thread. From another thread it uses
        /// Dispatcher.Invoke, which blocks until the UI thread has applied the value; the three
        /// setters below follow the same pattern.
        /// </summary>
        private void SetLabelValue(System.Windows.Controls.Label lbl, string Val)
        {
            if (System.Threading.Thread.CurrentThread != lbl.Dispatcher.Thread)
            {
                lbl.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind,
                             (Action)delegate { lbl.Content = Val; });
            }
            else
            {
                lbl.Content = Val;
            }
        }
        private void SetProcValue(ProgressBar pbr, int Val)
        {
            if (System.Threading.Thread.CurrentThread != pbr.Dispatcher.Thread)
            {
                pbr.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind,
                             (Action)delegate { pbr.Value = Val; });
            }
            else
            {
                pbr.Value = Val;
            }
        }
        /// <summary>
        /// N25Q_Write sets Value to 0 before changing Maximum, so the old value never exceeds a
        /// smaller new maximum.
        /// </summary>
        private void SetProcMaxValue(ProgressBar pbr, int MaxVal)
        {
            if (System.Threading.Thread.CurrentThread != pbr.Dispatcher.Thread)
            {
                pbr.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind,
                             (Action)delegate { pbr.Maximum = MaxVal; });
            }
            else
            {
                pbr.Maximum = MaxVal;
            }
        }
        /// <summary>
        /// N25Q_Flashing uses this to disable the flash button while it runs and to re-enable it on
        /// every exit path.
        /// </summary>
        private void SetButtonStatus(Button btn, bool bEnabled)
        {
            if (System.Threading.Thread.CurrentThread != btn.Dispatcher.Thread)
            {
                btn.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind,
                             (Action)delegate { btn.IsEnabled = bEnabled; });
            }
            else
            {
                btn.IsEnabled = bEnabled;
            }
        }

        /// <summary>
        /// Writes one file to one flash. It opens the file, runs EEPROM_Setup and clears
        /// protection, erases as many sectors from 0 as the file needs, programs the file from
        /// address 0, then disables writes and releases the GPIOs with both chip-select levels at
        /// 1. Each failure writes a message to lbl, closes the file and returns false;
        /// EEPROM_Release runs only after success.
        /// </summary>
        public bool N25Q_Write(System.IntPtr hUSBHandle, string BinFile, ProgressBar pbr, Label lbl,byte PROG_B, byte SPI_CS_SiLab_1, byte CS1_Level, byte SPI_CS_SiLab_2, byte CS2_Level)
        {
            bool retval = false;
            FileStream fs = null;
            if (File.Exists(BinFile))
            {
                fs = File.OpenRead(BinFile);
                SetLabelValue(lbl, "Open Bin File Successfully!");
            }
            else
            {
                SetLabelValue(lbl, "Error: Open Bin File Failed! Select Your Bin File First!");
                return false;
            }

            // Each run starts with transfers not released and ReadFinished cleared.
            RELEASE_AFTER_TRANSFER = 0;
            ReadFinished = 0;

            // 1. EEPROM-SPI set up
            retval = EEPROM_Setup(hUSBHandle,PROG_B, SPI_CS_SiLab_1, CS1_Level, SPI_CS_SiLab_2, CS2_Level);
            if (!retval)
            {
                SetLabelValue(lbl, "Error: EEPROM_Setup Failed!");
                fs.Close();
                return retval;
            }

            // 3. Unlock all sectors
            FlashUnlockAllSector();

            // 4. Erase block: enable write, erase sectors, wait till erase done
            uint FlashWriteCount = (uint)(fs.Length + FlashSectorSize - 1) / FlashSectorSize;
            SetLabelValue(lbl, "Erasing Flash Sectors...");
            SetProcValue(pbr,0);
            SetProcMaxValue(pbr, (int)FlashWriteCount);
            for (uint ndx = 0; ndx < FlashWriteCount; ndx++)
            {
                // The bar shows the index of the sector about to be erased, so it ends at count -
                // 1.
                SetProcValue(pbr, (int)ndx);
                retval = (FlashSectorErase(ndx) == ReturnType.Flash_Success);
                if (!retval)
                {
                    SetLabelValue(lbl, "Error: Erase Flash Sectors Failed!");
                    fs.Close();
                    return retval;
                }
            }

            // 5. after erase sectors, program fpga_image.bin
            SetLabelValue(lbl, "Programming Bin File...");
            SetProcValue(pbr, 0);
            retval = (fs_FlashGenProgram(0, fs, pbr) == ReturnType.Flash_Success);
            if (!retval)
            {
                SetLabelValue(lbl, "Error: Program Bin File Failed!");
                fs.Close();
                return retval;
            }
            SetLabelValue(lbl, "Program Bin File Successfully!");

            //--------------------------------------//
            RELEASE_AFTER_TRANSFER = 1;
            FlashWriteDisable();
            fs.Close();

            // 7. Release all devices
            EEPROM_Release(hUSBHandle,PROG_B, SPI_CS_SiLab_1, 1, SPI_CS_SiLab_2, 1);

            return retval;
        }

        /// <summary>
        /// Reads 100 bytes with the plain READ opcode starting at address, which is a byte and so
        /// limited to 0..255. It copies the first num bytes into ReadBuf, so num must be at most
        /// 100 and fit ReadBuf. It runs EEPROM_Setup first but does not call EEPROM_Release
        /// afterwards.
        /// </summary>
        public bool N25Q_Read(System.IntPtr hUSBHandle, byte address, ushort num, byte[] ReadBuf,byte PROG_B, byte SPI_CS_SiLab_1, byte CS1_Level, byte SPI_CS_SiLab_2, byte CS2_Level)
        {
            bool retval = false;
            byte[] rData = new byte[100];
            retval = EEPROM_Setup(hUSBHandle,PROG_B,SPI_CS_SiLab_1, CS1_Level, SPI_CS_SiLab_2, CS2_Level);
            if (!retval)
                return retval;

            retval = (FlashDataRead(address, rData, 100, SPI_FLASH_INS_READ) == ReturnType.Flash_Success);
            Buffer.BlockCopy(rData, 0, ReadBuf, 0, num);
            return retval;
        }
    }
}
