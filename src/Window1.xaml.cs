using System.Windows;

namespace TorvaRen
{
	/// <summary>
	/// Asks whether to install Ody1: true installs it, anything else removes it
	/// </summary>
	public partial class Window1 : Window
	{
		public Window1()
		{
			InitializeComponent();
		}

		private void yesClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
