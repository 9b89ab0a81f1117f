/*
 * Captures trace data from a selected board's LinMonitor on a background worker, shows it in a
 * list view and appends it to a log file. The worker turns each trace item into text, either
 * formatted raw or through Abic2Parser, and hands the lines to m_new_data. A one-second
 * DispatcherTimer on the UI thread drains that list into the log file and the bound Abic2Data
 * collection. m_lock guards the list and the settings the start button copies before the worker
 * runs. EnableDisableGui is rerun after each state change so the buttons match the worker's state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.Remoting;
using System.IO;
using System.Reflection;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using brabevex.LinMonitor;

namespace Abic2Monitor
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Used when the baud text box does not parse as a ushort.
		/// </summary>
		private const ushort   DEFAULT_BAUD_RATE  = 19200;
		/// <summary>
		/// Upper bound on lines kept in Abic2Data; the oldest are dropped first, while the log file
		/// keeps every flushed line.
		/// </summary>
		private const int      DATA_IN_GUI_LIMIT  = 50000;

		/// <summary>
		/// Shared by the UI thread and the worker; guards m_new_data, m_selected_board, m_raw_mode
		/// and m_baud_rate.
		/// </summary>
		private object                  m_lock;
		/// <summary>
		/// Ticks on the UI thread, so its handler may touch controls and the observable collection
		/// directly.
		/// </summary>
		private DispatcherTimer         m_timer;
		private BackgroundWorker        m_background_worker;
		private string                  m_selected_board;
		private bool                    m_raw_mode;
		private ushort                  m_baud_rate;
		/// <summary>
		/// Lines produced since the last timer tick, waiting for the file and the view; filled by
		/// the worker and BoardDebugPrint, emptied by the tick and by Clear.
		/// </summary>
		private List<string>            m_new_data;


		public MainWindow()
		{
			// Created before InitializeComponent so the collection is already in place when the
			// markup loads.
			Abic2Data = new ObservableCollection<string>();
			
			InitializeComponent();

			m_lock = new object();

			m_timer                                = new DispatcherTimer();
			m_timer.Interval                       = new TimeSpan(0, 0, 0, 1, 0);
			m_timer.Tick                          += new EventHandler(m_timer_Tick);

			m_background_worker                    = new BackgroundWorker();
			m_background_worker.WorkerSupportsCancellation = true;
			m_background_worker.DoWork            += new DoWorkEventHandler(m_background_worker_DoWork);
			m_background_worker.RunWorkerCompleted+= new RunWorkerCompletedEventHandler(m_background_worker_RunWorkerCompleted);

			m_raw_mode                             = false;

			m_new_data                             = new List<string>();

			m_tb_baud_rate.Text                    = DEFAULT_BAUD_RATE.ToString();

			// Default log path is abic2.txt in the user's Personal folder.
			m_tb_log_file.Text                     = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\abic2.txt";
		}
		
		
		/// <summary>
		/// Read-only dependency property: only code holding Abic2DataPropertyKey, that is this
		/// class, can replace the collection, though its contents change freely.
		/// </summary>
		protected ObservableCollection<string> Abic2Data
		{
			get
			{
				return (ObservableCollection<string>)GetValue(Abic2DataProperty);
			}
			private set
			{
				SetValue(Abic2DataPropertyKey, value);
			}
		}
		
		private static readonly DependencyPropertyKey Abic2DataPropertyKey =
				DependencyProperty.RegisterReadOnly("Abic2Data",
						typeof(ObservableCollection<string>), typeof(MainWindow),
						new FrameworkPropertyMetadata(null));
		
		public static readonly DependencyProperty Abic2DataProperty =
				MainWindow.Abic2DataPropertyKey.DependencyProperty;
		

		/// <summary>
		/// Recomputes each control's enabled state from the worker, the selected board and the data
		/// on hand. While the worker runs only Stop is enabled; when idle, Start also needs a
		/// selected board.
		/// </summary>
		private void EnableDisableGui()
		{
			var enable_start      = true;
			var enable_stop       = true;
			var enable_clear      = true;
			var enable_if         = true;
			var enable_baudrate   = true;
			var enable_log_file   = true;
			var enable_raw_mode   = true;

			if (m_background_worker.IsBusy)
			{
				enable_start      = false;
				enable_clear      = false;
				enable_if         = false;
				enable_baudrate   = false;
				enable_log_file   = false;
				enable_raw_mode   = false;
			}
			else
			{
				enable_stop       = false;
			}

			lock (m_lock)
			{
				if (string.IsNullOrEmpty(m_selected_board))
				{
					enable_start   = false;
				}

				// Clear has nothing to do only when the view is empty and no log file exists; an
				// empty view with an existing file still enables it so the file can be deleted.
				if ((0 == Abic2Data.Count) && (! File.Exists(m_tb_log_file.Text)))
				{
					enable_clear   = false;
				}
			}

			m_btn_start.IsEnabled                  = enable_start;
			m_btn_stop.IsEnabled                   = enable_stop;
			m_btn_clear.IsEnabled                  = enable_clear;
			m_if_selection.IsEnabled               = enable_if;
			m_tb_baud_rate.IsEnabled               = enable_baudrate;
			m_btn_change_log_file.IsEnabled        = enable_log_file;
			m_mi_options_raw_mode.IsEnabled        = enable_raw_mode;


			// Each button has an enabled and a disabled picture; Hidden rather than Collapsed
			// keeps the unseen picture's space in the layout.
			if (enable_start)
			{
				m_img_start_enabled.Visibility     = Visibility.Visible;
				m_img_start_disabled.Visibility    = Visibility.Hidden;
			}
			else
			{
				m_img_start_enabled.Visibility     = Visibility.Hidden;
				m_img_start_disabled.Visibility    = Visibility.Visible;
			}

			if (enable_stop)
			{
				m_img_stop_enabled.Visibility      = Visibility.Visible;
				m_img_stop_disabled.Visibility     = Visibility.Hidden;
			}
			else
			{
				m_img_stop_enabled.Visibility      = Visibility.Hidden;
				m_img_stop_disabled.Visibility     = Visibility.Visible;
			}

			if (enable_clear)
			{
				m_img_clear_enabled.Visibility     = Visibility.Visible;
				m_img_clear_disabled.Visibility    = Visibility.Hidden;
			}
			else
			{
				m_img_clear_enabled.Visibility     = Visibility.Hidden;
				m_img_clear_disabled.Visibility    = Visibility.Visible;
			}
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);

			// The worker checks CancellationPending on each loop pass, so it then disables the
			// monitor and disposes the board.
			m_background_worker.CancelAsync();
		}

		private void CopyCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			if (m_lv_log.SelectedItems.Count == 0)
			{
				e.CanExecute = false;
				return;
			}

			e.CanExecute = true;
		}

		private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			StringBuilder sb = new StringBuilder();
			// One line per selected item, in SelectedItems order.
			foreach (string item in m_lv_log.SelectedItems)
			{
				sb.AppendLine(item);
			}

			Clipboard.SetText(sb.ToString());
		}


		private void m_mi_file_exit_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}


		private void m_mi_help_about_Click(object sender, RoutedEventArgs e)
		{
			AboutDialog box = new AboutDialog();
			box.Owner = Window.GetWindow(this);
			box.ShowDialog();
		}


		private void m_btn_start_Click(object sender, RoutedEventArgs e)
		{
			lock (m_lock)
			{
				// Settings are copied under the lock so the worker reads a consistent set when it
				// starts.
				m_raw_mode = m_mi_options_raw_mode.IsChecked;

				// Text that is not a ushort falls back to the default; for example 115200 exceeds
				// 65535, so the box is reset to 19200.
				if (! ushort.TryParse(m_tb_baud_rate.Text, out m_baud_rate))
				{
					m_baud_rate          = DEFAULT_BAUD_RATE;
					m_tb_baud_rate.Text  = DEFAULT_BAUD_RATE.ToString();
				}
			}

			// RunWorkerAsync throws if the worker is still busy; EnableDisableGui keeps Start
			// disabled while it is.
			m_background_worker.RunWorkerAsync();

			// Started after the worker so the tick sees IsBusy true and keeps rescheduling itself.
			m_timer.Start();

			EnableDisableGui();
		}
		
		private void m_btn_stop_Click(object sender, RoutedEventArgs e)
		{
			// Only requests cancellation; the worker ends at its next loop check, and the timer
			// and RunWorkerCompleted then refresh the controls.
			m_background_worker.CancelAsync();
		}
		
		private void m_btn_clear_Click(object sender, RoutedEventArgs e)
		{
			lock (m_lock)
			{
				// Pending lines are dropped too, so lines not yet flushed never reach the file.
				m_new_data.Clear();
				Abic2Data.Clear();
			}

			UpdateParsedDataForGui();
			
			// Ask about deleting the log file
			if (File.Exists(m_tb_log_file.Text))
			{
				if (System.Windows.MessageBox.Show("Clear the log file, too?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					try
					{
						File.Delete(m_tb_log_file.Text);
					}
					catch (Exception ex)
					{
						ShowError(ex);
					}
				}
			}

			EnableDisableGui();
		}
		
		private void m_if_selection_SelectedInterfaceChanged(object sender, RoutedEventArgs e)
		{
			lock (m_lock)
			{
				// Stored under the lock because the worker copies it when it starts.
				m_selected_board = m_if_selection.SelectedInterface;
			}

			EnableDisableGui();
		}
		
		private void m_btn_change_log_file_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dialog         = new SaveFileDialog();
			dialog.FileName               = m_tb_log_file.Text;
			dialog.Filter                 = "Text (*.*)|*.*";
			// The chosen file is appended to, not replaced, so no overwrite prompt is shown.
			dialog.OverwritePrompt        = false;
			dialog.Title                  = Title + ": Save As";

			if (true == dialog.ShowDialog())
			{
				m_tb_log_file.Text        = dialog.FileName;
			}

			EnableDisableGui();
		}


		private void ShowError(Exception ex)
		{
			System.Windows.MessageBox.Show(ex.Message, Title + ": Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}


		/// <summary>
		/// Handles a firmware mismatch by loading Abic2MonitorFirmware.bin from the entry
		/// assembly's folder and, if the user agrees, writing it to the selected board. If the file
		/// cannot be loaded or the user answers No, the original exception is rethrown so the
		/// caller shows its message.
		/// </summary>
		private void WrongFirmwareVersion(FirmwareVersionException ex)
		{
			// Try to get Firmware object
			string          assembly_path;
			string          assembly_dir;
			string          firmware_path;
			Firmware        firmware;
			
			try
			{
				assembly_path = Assembly.GetEntryAssembly().Location;
				assembly_dir  = Path.GetDirectoryName(assembly_path);
				firmware_path = Path.Combine(assembly_dir, "Abic2MonitorFirmware.bin");
				firmware      = new Firmware(firmware_path);
			}
			catch
			{
				throw ex;
			}
			
			if (System.Windows.MessageBox.Show(ex.Message + " Update firmware?", Title + ": Firmware Version", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
			{
				throw ex;
			}
			
			Board.UpdateFirmware(m_selected_board, firmware);
		}

		/// <summary>
		/// Opens, appends and closes the log file on each flush; an I/O failure is shown in a
		/// message box, and the tick still adds the pending lines to the view.
		/// </summary>
		private void WriteParsedDataToLogFile()
		{
			try
			{
				// Append to the end of the file.
				StreamWriter writer = File.AppendText(m_tb_log_file.Text);

				try
				{
					// Add new data to the end of the log file.
					foreach (string item in m_new_data)
					{
						writer.WriteLine(item);
					}
				}
				finally
				{
					writer.Close();
				}
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
		}

		/// <summary>
		/// Appends pending lines, then trims from the front: 49,990 shown plus 30 new is 50,020, so
		/// the 20 oldest are removed.
		/// </summary>
		private void UpdateParsedDataForGui()
		{
			// Add new data to the end of the in memory observable collection
			foreach (string item in m_new_data)
			{
				Abic2Data.Add(item);
			}

			// Remove data in the beginning of the observable collection
			// if I have more than what's good for memory and ListView performance
			while (Abic2Data.Count > DATA_IN_GUI_LIMIT)
			{
				Abic2Data.RemoveAt(0);
			}

			// Scroll ListView to the end of the log if selected
			if (m_mi_options_autoscroll.IsChecked && Abic2Data.Count > 0)
			{
				m_lv_log.ScrollIntoView(Abic2Data.Last());
			}
		}

		private void m_timer_Tick(object sender, System.EventArgs e)
		{
			// Stopped for the whole tick so no second tick starts while this one works, for
			// example while an error message box is open.
			m_timer.Stop();

			lock (m_lock)
			{
				if (m_new_data.Count > 0)
				{
					// Write what is currently in the back ground data object
					// to my log file.
					WriteParsedDataToLogFile();

					// Add new stuff to the UI
					UpdateParsedDataForGui();

					// Clear the background data object
					m_new_data.Clear();
				}
			}

			EnableDisableGui();

			// I also need to start the timer if my background thread is still running.
			if (m_background_worker.IsBusy)
			{
				m_timer.Start();
			}
		}


		/// <summary>
		/// Board debug messages join the same pending list with a [DEBUG] prefix; the lock is taken
		/// because the board raises this while the worker runs.
		/// </summary>
		private void BoardDebugPrint(object sender, brabevex.LinMonitor.EventArgs e)
		{
			lock (m_lock)
			{
				m_new_data.Add(string.Format("[DEBUG] {0}", e.Data));
			}
		}

		/// <summary>
		/// Runs on the worker thread: opens the board with settings copied under the lock, enables
		/// its monitor and polls for trace items until cancelled, pinging the board every 5
		/// seconds. An exception passes through the finally, which disposes the board, and reaches
		/// RunWorkerCompleted as e.Error with no STOPPED line added.
		/// </summary>
		private void m_background_worker_DoWork(object sender, DoWorkEventArgs e)
		{
			Board                  board;
                                   
			LinMonitor.TraceData   trace_data;
			Abic2Parser            parser;
			string                 board_interface;
			bool                   raw_mode;
			Queue<string>          data_collection;
			DateTime               next_ping_time;

			lock (m_lock)
			{
				board_interface    = m_selected_board;
				raw_mode           = m_raw_mode;
			}

			board                                  = new Board(board_interface);
			board.DebugPrint                      += new EventHandler<brabevex.LinMonitor.EventArgs>(BoardDebugPrint);

			parser                                 = new Abic2Parser();

			lock (m_lock)
			{
				board.LinMonitor.BaudRate          = m_baud_rate;
			}

			data_collection                        = new Queue<string>();

			next_ping_time                         = DateTime.Now.AddSeconds(5);

			try
			{
				lock (m_lock)
				{
					m_new_data.Add(string.Format("- - - - - - - STARTED ({0}) - - - - - - -", DateTime.Now));
				}

				board.LinMonitor.Enabled           = true;

				while (! m_background_worker.CancellationPending)
				{
					// Ping ever so often
					if (DateTime.Now > next_ping_time)
					{
						board.Ping();
						next_ping_time        = DateTime.Now.AddSeconds(5);
					}

					trace_data = board.LinMonitor.GetTraceData();

					if (null == trace_data)
					{
						// Nothing to read: a short sleep keeps the poll loop from spinning.
						Thread.Sleep(10);
					}
					else
					{
						if (raw_mode)
						{
							// Raw mode makes one line per item: timestamp, type name padded to 16
							// characters so columns line up, then a field that depends on the
							// type.
							if (trace_data.Type == LinMonitor.TraceDataType.DATA)
							{
								data_collection.Enqueue(string.Format("{0} | {1} | {2:x2}", trace_data.TimestampAsString, trace_data.Type.ToString().PadRight(16), trace_data.Data ));
							}
							else
							{
								if (trace_data.Type == LinMonitor.TraceDataType.WAKEUP)
								{
									data_collection.Enqueue(string.Format("{0} | {1} | LEN={2}", trace_data.TimestampAsString, trace_data.Type.ToString().PadRight(16), trace_data.LengthAsString));
								}
								else
								{
									data_collection.Enqueue(string.Format("{0} | {1} |", trace_data.TimestampAsString, trace_data.Type.ToString().PadRight(16)));
								}
							}
						}
						else
						{
							parser.AddTraceData(trace_data);
						}
						
						// The hand-over waits at most 5 ms for the lock so the poll loop is not
						// held up by the UI; on timeout the lines stay in data_collection or
						// parser.ParsedData and are tried again after the next trace item arrives.
						if ((data_collection.Count > 0) || (parser.ParsedData.Count > 0))
						{
							if (Monitor.TryEnter(m_lock, 5))
							{
								try
								{
									if (raw_mode)
									{
										m_new_data.AddRange(data_collection);
										data_collection.Clear();
									}
									else
									{
										m_new_data.AddRange(parser.ParsedData);
										parser.ParsedData.Clear();
									}
								}
								finally
								{
									Monitor.Exit(m_lock);
								}
							}
						}
					}
				}

				// Reached only after cancellation; the board is disposed in either case.
				board.LinMonitor.Enabled           = false;
			}
			finally
			{
				board.Dispose();
				board                              = null;
			}
			
			lock (m_lock)
			{
				m_new_data.Add(string.Format("- - - - - - - STOPPED ({0}) - - - - - - -", DateTime.Now));
			}
		}

		private void m_background_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				// Exact type match, so a subclass of FirmwareVersionException gets the plain error
				// message.
				if (e.Error.GetType() == typeof(FirmwareVersionException))
				{
					try
					{
						WrongFirmwareVersion((FirmwareVersionException)(e.Error));
					}
					catch (Exception ex)
					{
						ShowError(ex);
					}
				}
				else
				{
					ShowError(e.Error);
				}
			}

			// IsBusy is already false here, so Start becomes available again.
			EnableDisableGui();
		}
	}
}
