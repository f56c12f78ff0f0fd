/*
 * Each ListViewItem slides in from 80 px to the left over 300 ms with a cubic ease-out while
 * fading in over 600 ms, delayed by 100 ms per index. This matches EffectMode 1 of
 * CustomItemsControl, without a mode switch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CryptoApp.WPF.CustomControls;

public class CustomListView : ListView
{
  // ========= Items Refreshed events ===========
  protected override void OnItemsSourceChanged ( System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue )
  {
    base.OnItemsSourceChanged ( oldValue, newValue );
  }

  protected override void PrepareContainerForItemOverride ( DependencyObject element, object item )
  {
    base.PrepareContainerForItemOverride ( element, item );

    // Containers are expected to be ListViewItem, the type ListView generates by default.
    UIElement presentor = element as ListViewItem;

    int itemIndex = Items.IndexOf ( item );

    presentor!.RenderTransform = new TranslateTransform ();

    DoubleAnimation animation = new DoubleAnimation(fromValue: -80, toValue: 0, duration: new Duration ( TimeSpan.FromMilliseconds ( 300 ) ))
    {
      BeginTime = TimeSpan.FromMilliseconds(itemIndex * 100)
    };
    animation.EasingFunction = new CubicEase ( ) { EasingMode = EasingMode.EaseOut };

    presentor.RenderTransform.BeginAnimation(TranslateTransform.XProperty, animation);
    // Zero opacity hides the item until its delayed fade begins; e.g. index 4 starts at 400 ms.
    presentor.Opacity = 0;

    DoubleAnimation animOpacity = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(600)))
    {
      BeginTime = TimeSpan.FromMilliseconds(itemIndex * 100)
    };
    presentor.BeginAnimation ( UIElement.OpacityProperty, animOpacity );
  }
}
