// Stand-in for the Windows Phone platform (Silverlight's System.Windows), used only by the here-tier
// build in tests/: just the members that the host-independent sources call. The phone projects build
// against the real platform and never compile this file.
using System;
using System.Collections.Generic;

namespace System.Windows
{
	public class DependencyObject
	{
		private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

		public object GetValue(DependencyProperty property)
		{
			object value;
			return _values.TryGetValue(property, out value) ? value : null;
		}

		public void SetValue(DependencyProperty property, object value)
		{
			_values[property] = value;
		}
	}

	public sealed class DependencyProperty
	{
		private DependencyProperty() { }

		public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
		{
			return new DependencyProperty();
		}
	}

	public class PropertyMetadata { }

	public class RoutedEventArgs : EventArgs { }

	public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

	public class UIElement : DependencyObject { }

	public class FrameworkElement : UIElement
	{
		public DependencyObject Parent { get; internal set; }
	}

	public class Application
	{
		public Application()
		{
			Current = this;
		}

		public static Application Current { get; private set; }

		public UIElement RootVisual { get; set; }
	}
}

namespace System.Windows.Controls
{
	public class Control : FrameworkElement
	{
		public event RoutedEventHandler GotFocus;

		public bool Focus()
		{
			if (GotFocus != null) GotFocus(this, new RoutedEventArgs());
			return true;
		}
	}
}

namespace System.Windows.Input
{
	public static class FocusManager
	{
		// Nothing holds the focus where there is no visual tree.
		public static object GetFocusedElement()
		{
			return null;
		}
	}
}

namespace System.Windows.Navigation
{
	public sealed class NavigationService { }
}

namespace System.ComponentModel
{
	public static class DesignerProperties
	{
		// Never run inside a designer here.
		public static bool IsInDesignTool
		{
			get { return false; }
		}
	}
}

// Namespaces that the here-tier files name in their using lines and take nothing from.
namespace System.Windows.Ink { }
namespace System.Windows.Media.Animation { }
namespace System.Windows.Resources { }
