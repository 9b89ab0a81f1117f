using System.Windows;
using System.Windows.Input;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Navigation;
using brabevex.LinMonitor;

namespace Abic2Monitor
{
	/// <summary>
	/// Interaction logic for AboutDialog.xaml
	/// </summary>
	public partial class AboutDialog : Window
	{
		public static RoutedCommand SvnRevisionsOnOffCommand = new RoutedCommand();

		public AboutDialog()
		{
			InitializeComponent();

			m_lbl_version.Content      = Assembly.GetExecutingAssembly().GetName().Version;
			m_lv_svn.DataContext       = Board.SvnRevisions;
		}

		private void m_btn_ok_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Hands the link's absolute URI to Process.Start and marks the event handled so the
			// hyperlink does no navigation of its own.
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}
		
		private void SvnRevisionsOnOffCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;

			if (m_lv_svn.Visibility == Visibility.Collapsed)
			{
				m_tb_copyright.Visibility  = Visibility.Collapsed;
				m_img_dsub15.Visibility    = Visibility.Collapsed;
				m_tb_pins1.Visibility      = Visibility.Collapsed;
				m_tb_pins2.Visibility      = Visibility.Collapsed;
				m_tb_pins3.Visibility      = Visibility.Collapsed;
				m_tb_pins4.Visibility      = Visibility.Collapsed;
				
				m_lv_svn.Visibility        = Visibility.Visible;
			}
			else
			{
				m_tb_copyright.Visibility  = Visibility.Visible;
				m_img_dsub15.Visibility    = Visibility.Visible;
				m_tb_pins1.Visibility      = Visibility.Visible;
				m_tb_pins2.Visibility      = Visibility.Visible;
				m_tb_pins3.Visibility      = Visibility.Visible;
				m_tb_pins4.Visibility      = Visibility.Visible;
				
				m_lv_svn.Visibility        = Visibility.Collapsed;
			}
		}
	}
}
