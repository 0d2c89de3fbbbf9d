/*
 * Code-behind for the Sight element; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Headshot
{
	public partial class Sight 
	{
		public Sight()
		{
			InitializeComponent();
		}
	}
}
