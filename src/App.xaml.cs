using System.Windows;

namespace TorvaRen
{
	public partial class App : Application
	{
	}
}
