/*
 * Lets the user pick a source and a sink .bin file, then, on the Flash button, looks for exactly
 * one CP213x USB-to-SPI bridge, opens it and starts a worker thread running N25Q_Flashing. The
 * chosen paths, the opened device handle and the window's progress bars, labels and flash button
 * are gathered in one OptInfo object that is handed to that thread. If a picker was never used,
 * its path stays null.
 */
using System;
using System.Windows;
using System.Text;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Controls;


namespace FPGA_Update
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// The single N25Q instance whose N25Q_Flashing method every started thread runs.
        /// </summary>
        N25Q Flash_N25Q = new N25Q();

        IntPtr DeviceHandle;

        /// <summary>
        /// Reference to the most recently started flashing thread; each successful open overwrites
        /// it.
        /// </summary>
        Thread flashThread = null;

        /// <summary>
        /// Kept for the window's lifetime: the picker handlers fill in the paths, and Button_Click
        /// adds the handle and controls before passing this same object to the worker.
        /// </summary>
        OptInfo optInfo = new OptInfo
        {
            SourceBinFile = null,
            SinkBinFile = null
        };

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Filled through the ref argument; its value selects which of the three branches below
            // runs.
            UInt32 NumDevs = 0;
            SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GetNumDevices(ref NumDevs);
            StringBuilder DevPath = new StringBuilder();
            if (NumDevs == 0)
            {
                System.Windows.MessageBox.Show("Error: No USB->SPI Device is found!");
                return;
            }
            else if (NumDevs > 1)
            {
                System.Windows.MessageBox.Show("Error: More than one USB->SPI Devices are found!");
                return;
            }
            else
            {
                // Reached only when exactly one device exists, so this loop runs once for index 0
                // and leaves that device's path in DevPath; 260 is the buffer capacity the native
                // call writes into.
                for (UInt32 i = 0; i < NumDevs; i++)
                {
                    DevPath = new StringBuilder(260);
                    SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_GetDevicePath(i, DevPath);
                }
                // A return value of 0 is treated as success; the handle written into DeviceHandle
                // is then copied into optInfo.
                if (SLAB_USB_SPI_DLL.SLAB_USB_SPI.CP213x_OpenByDevicePath(DevPath.ToString(), ref DeviceHandle) == 0)
                {
                    optInfo.DevHandle = DeviceHandle;
                    optInfo.sourcePbar = SourceProc;
                    optInfo.sourceLb = SourceLbStatus;
                    optInfo.sinkPbar = SinkProc;
                    optInfo.sinkLb = SinkLbStatus;
                    optInfo.Flash_Button = Flash_Button;

                    // The thread receives optInfo as its start parameter, so the click handler
                    // returns at once while flashing proceeds in the background.
                    flashThread = new Thread(Flash_N25Q.N25Q_Flashing);
                    flashThread.Start(optInfo);
                }
                else
                {
                    System.Windows.MessageBox.Show("Error: Open USB->SPI Device failed!");
                }
            }
        }

        private void Source_Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openDialog = new System.Windows.Forms.OpenFileDialog();
            openDialog.Filter = "FPGA Bin File(*.bin)|*.bin";
            if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                optInfo.SourceBinFile = openDialog.FileName;
                SourceLbStatus.Content = openDialog.FileName;
            }
        }

        private void Sink_Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openDialog = new System.Windows.Forms.OpenFileDialog();
            openDialog.Filter = "FPGA Bin File(*.bin)|*.bin";
            if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                optInfo.SinkBinFile = openDialog.FileName;
                SinkLbStatus.Content = openDialog.FileName;
            }
        }
    }

    /// <summary>
    /// Parameter object handed to the flashing thread. It holds references only, so the controls it
    /// carries still belong to the UI thread that created them.
    /// </summary>
    public class OptInfo
    {
        private IntPtr _devHandle;

        public IntPtr DevHandle
        {
            get { return this._devHandle; }
            set { this._devHandle = value; }
        }

        private String _SourceBinFile;

        public String SourceBinFile
        {
            get { return this._SourceBinFile; }
            set { this._SourceBinFile = value; }
        }

        ProgressBar _sourcePbar;

        public ProgressBar sourcePbar
        {
            get { return this._sourcePbar; }
            set { this._sourcePbar = value; }
        }

        Label _sourceLb;

        public Label sourceLb
        {
            get { return this._sourceLb; }
            set { this._sourceLb = value; }
        }

        private String _SinkBinFile;

        public String SinkBinFile
        {
            get { return this._SinkBinFile; }
            set { this._SinkBinFile = value; }
        }

        private ProgressBar _sinkPbar;

        public ProgressBar sinkPbar
        {
            get { return this._sinkPbar; }
            set { this._sinkPbar = value; }
        }

        private Label _sinkLb;

        public Label sinkLb
        {
            get { return this._sinkLb; }
            set { this._sinkLb = value; }
        }

        System.Windows.Controls.Button _Flash_Button;

        public System.Windows.Controls.Button Flash_Button
        {
            get { return this._Flash_Button; }
            set { this._Flash_Button = value; }
        }
    }
}
