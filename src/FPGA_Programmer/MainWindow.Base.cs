/*
 * Binds the window to its compiled markup resource. InitializeComponent loads that resource once,
 * and the loader then calls Connect for each named element. Connect stores each element in its
 * field and, for the three buttons, attaches the click handlers defined in the other part of the
 * class.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace FPGA_Update
{
    public partial class MainWindow : Window, IComponentConnector
    {
        internal Button Source_Button;

        internal ProgressBar SourceProc;

        internal Label SourceLbStatus;

        internal Button Sink_Button;

        internal ProgressBar SinkProc;

        internal Label SinkLbStatus;

        internal Button Flash_Button;

        /// <summary>
        /// Guards InitializeComponent so the markup is loaded at most once per window instance;
        /// Connect's default case also sets it.
        /// </summary>
        private bool _contentLoaded;
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/FPGA_Update;component/mainwindow.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Each connectionId identifies one named element of the loaded markup; the cast throws
            // if the target is not of the expected control type.
            switch (connectionId)
            {
                // Only the button cases also subscribe a handler; the Flash button is wired to
                // Button_Click, which starts the programming thread.
                case 1:
                    this.Source_Button = (Button)target;
                    this.Source_Button.Click += new RoutedEventHandler(this.Source_Button_Click);
                    return;
                case 2:
                    this.SourceProc = (ProgressBar)target;
                    return;
                case 3:
                    this.SourceLbStatus = (Label)target;
                    return;
                case 4:
                    this.Sink_Button = (Button)target;
                    this.Sink_Button.Click += new RoutedEventHandler(this.Sink_Button_Click);
                    return;
                case 5:
                    this.SinkProc = (ProgressBar)target;
                    return;
                case 6:
                    this.SinkLbStatus = (Label)target;
                    return;
                case 7:
                    this.Flash_Button = (Button)target;
                    this.Flash_Button.Click += new RoutedEventHandler(this.Button_Click);
                    return;
                default:
                    this._contentLoaded = true;
                    return;
            }
        }
    }
}
