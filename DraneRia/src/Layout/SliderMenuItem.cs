/*
 * A MenuItem that adds three integer dependency properties, Value, Min and Max, with defaults 0, 1
 * and 11, for a template or bindings to use. The class itself neither clamps Value into the range
 * nor reacts to changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace DraneRia.Layout
{
	public class SliderMenuItem : MenuItem
	{
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register("Value", typeof(int), typeof(SliderMenuItem), new UIPropertyMetadata(0));

		public static readonly DependencyProperty MinProperty =
			DependencyProperty.Register("Min", typeof(int), typeof(SliderMenuItem), new UIPropertyMetadata(1));

		public static readonly DependencyProperty MaxProperty =
			DependencyProperty.Register("Max", typeof(int), typeof(SliderMenuItem), new UIPropertyMetadata(11));

		public int Value
		{
			get
			{
				return (int)GetValue(ValueProperty);
			}
			set
			{
				SetValue(ValueProperty, value);
			}
		}

		public int Min
		{
			get
			{
				return (int)GetValue(MinProperty);
			}
			set
			{
				SetValue(MinProperty, value);
			}
		}

		public int Max
		{
			get
			{
				return (int)GetValue(MaxProperty);
			}
			set
			{
				SetValue(MaxProperty, value);
			}
		}
	}
}
