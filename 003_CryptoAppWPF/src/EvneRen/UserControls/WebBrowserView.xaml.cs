/*
 * Declares a user control whose Source string is a dependency property, so XAML can bind or style
 * it like a built-in property. The getter and setter only forward to GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvneRen.UserControls;

public partial class WebBrowserView : UserControl
{
	public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
		"Source", typeof(string), typeof(WebBrowserView),
		new PropertyMetadata(SourceChangedCallBack));
	public WebBrowserView()
	{
		InitializeComponent();
	}

	public string Source
	{
		get => (string)GetValue(SourceProperty);
		set => SetValue(SourceProperty, value);
	}
	
	private static void SourceChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
	}
}
