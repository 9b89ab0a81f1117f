/*
 * A WPF user control that lists the boards reachable over USB and lets the user pick one. The
 * constructor starts a background run that probes each port from Board.AvailableUsbPorts for its
 * serial number and device name, then stores the raw port names and their display texts as two
 * arrays with matching indexes, under m_lock. The completion handler fills the combo box from the
 * display texts and preselects a port. Each selection change raises the bubbling
 * SelectedInterfaceChanged routed event, and SelectedInterface maps the combo box index back to
 * the raw port name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using brabevex.LinMonitor;
using System.ComponentModel;

namespace Abic2Monitor
{
    public partial class InterfaceSelection : UserControl
    {
        /// <summary>
        /// Probing starts as soon as the control is built. The combo box stays empty until
        /// RunWorkerCompleted runs, which BackgroundWorker raises on the WPF UI thread that started
        /// it.
        /// </summary>
        public InterfaceSelection()
        {
            InitializeComponent();

            this.m_bg_worker = new BackgroundWorker();
            this.m_bg_worker.DoWork += new DoWorkEventHandler(m_bg_worker_DoWork);
            this.m_bg_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_bg_worker_RunWorkerCompleted);
            this.m_bg_worker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns empty strings for both outputs when the port cannot be opened; DoWork treats an
        /// empty serial number as "show the bare port name".
        /// </summary>
        private void GetSerialNumber(String port, out String snr, out String device_name)
        {
            Board board;

            try
            {
                board = new Board(port);
            }
            catch
            {
                snr = "";
                device_name = "";
                return;
            }

            try
            {
                UInt32 nr;
                try
                {
                    nr = board.UserFriendlySerialNumber;
                    // X4 sets a minimum width, not a maximum: 0x1A2B gives "1A2B", and 0x1A2B3
                    // gives "1A2B3".
                    snr = nr.ToString("X4");
                }
                catch
                {
                    // This 64-bit serial number is only read when the short serial number throws.
                    // It is padded to 12 hex digits.
                    UInt64 nr64 = board.SerialNumber;
                    snr = nr64.ToString("X12");
                }
                // Exceptions from DeviceName, or from the SerialNumber fallback, are not caught
                // here. They end the whole DoWork run and arrive as e.Error, and the finally block
                // still disposes the board.
                device_name = board.DeviceName;
            }
            finally
            {
                // Closing the board here leaves the port free to be opened again by
                // SelectFirstAvailableInterface.
                board.Dispose();
            }
        }

        private void m_bg_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            String[] ports = Board.AvailableUsbPorts;
            String[] ports_in_gui = new String[ports.Length];
            String snr;
            String device_name;
            
            for (int i= 0; i < ports.Length; i++)
            {
                GetSerialNumber(ports[i], out snr, out device_name);
                if (snr != "")
                {
                    // For port P with serial 1A2B and device name N, the steps below produce: P
                    // [1A2B] - "N".
                    ports_in_gui[i] = String.Format("{0} [{1}]", ports[i], snr);
                }
                else
                {
                    ports_in_gui[i] = ports[i];
                }
                if (device_name != "")
                {
                    ports_in_gui[i] = String.Format("{0} - \"{1}\"", ports_in_gui[i], device_name);
                }
            }

            // Both arrays are replaced together, so a reader holding the lock never sees a port
            // list and a display list of different lengths.
            lock (this.m_lock)
            {
                this.m_ports = ports;
                this.m_ports_in_gui = ports_in_gui;
            }
        }

        private void m_bg_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed search is shown, so that the empty list is not taken for no boards.
            if (e.Error != null)
                System.Windows.MessageBox.Show(e.Error.Message, Application.Current.MainWindow.Title + ": Error", MessageBoxButton.OK, MessageBoxImage.Error);

            lock (this.m_lock)
            {
                // If DoWork failed, the arrays are still the empty ones from the field
                // initializers, so the list ends up empty and the group is disabled.
                this.m_cmb_interface.Items.Clear();
                foreach (String port_in_gui in this.m_ports_in_gui)
                {
                    this.m_cmb_interface.Items.Add(port_in_gui);
                }

                if (this.m_ports_in_gui.Length == 0)
                {
                    this.m_grp_main.IsEnabled = false;
                }
                else
                {
                    SelectFirstAvailableInterface();
                    this.m_grp_main.IsEnabled = true;
                }
            }

            // The worker runs once per control. Nothing starts a second search, so the list is not
            // refreshed later.
            this.m_bg_worker = null;
        }

        private void m_cmb_interface_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RoutedEventArgs notify = new RoutedEventArgs(InterfaceSelection.SelectedInterfaceChangedEvent);
            RaiseEvent(notify);
        }

        public String SelectedInterface
        {
            get
            {
                lock (this.m_lock)
                {
                    if (this.m_cmb_interface.SelectedIndex == -1) return "";
                    // The combo box index matches m_ports because the items were added in the same
                    // order as the port array.
                    return this.m_ports[this.m_cmb_interface.SelectedIndex];
                }
            }
            set
            {
                lock (this.m_lock)
                {
                    // If the value is not among the ports, the current selection is left as it
                    // was.
                    for (int i = 0; i < this.m_ports.Length; i++)
                    {
                        if (this.m_ports[i] == value)
                        {
                            this.m_cmb_interface.SelectedIndex = i;
                            return;
                        }
                    }
                }
            }
        }

        private BackgroundWorker m_bg_worker;
        private object m_lock = new Object();
        private String[] m_ports = new String[0];
        private String[] m_ports_in_gui = new String[0];

        /// <summary>
        /// Each port is tried in order by opening it and closing it again. If no port opens,
        /// port_nr stays 0 and the first entry is selected anyway.
        /// </summary>
        void SelectFirstAvailableInterface()
        {
            Board board = null;
            int port_nr = 0;
            if (this.m_ports.Length == 0) return;

            for (int i = 0; i < this.m_ports.Length; i++)
            {
                try
                {
                    board = new Board(this.m_ports[i]);
                    port_nr = i;
                    break;
                }
                catch
                {
                    // deze convertie is niet OK voor de monitor. We zijn verder aan het kijken naar de
                    // volgende interface.
                }
                finally
                {
                    // The break inside try still runs this finally block, so a board that opened
                    // is also closed.
                    if (board != null)
                    {
                        board.Dispose();
                        board = null;
                    }
                }
            }
            this.m_cmb_interface.SelectedIndex = port_nr;
        }

        public event RoutedEventHandler SelectedInterfaceChanged
        {
            add { AddHandler(SelectedInterfaceChangedEvent, value); }
            remove { RemoveHandler(SelectedInterfaceChangedEvent, value); }
        }

        /// <summary>
        /// Bubble routing lets parent elements handle selection changes without a reference to this
        /// control.
        /// </summary>
        public static readonly RoutedEvent SelectedInterfaceChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedInterfaceChanged", RoutingStrategy.Bubble, typeof(System.Windows.RoutedEventHandler), typeof(InterfaceSelection));

    }
}
