/*
 * Animates each generated container as it is prepared, with the effect picked by EffectMode. Mode
 * 1 slides the container in from the left while fading it in. Mode 2 does the same from above,
 * faster and with a smaller offset. Any other value leaves the container unanimated. Both effects
 * delay each container by its index in Items, so the entries appear one after another.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CryptoApp.WPF.CustomControls;

public class CustomItemsControl : ItemsControl
{
  /// <summary>
  /// Defaults to 1, so the horizontal entrance applies unless the property is set; it has no change
  /// callback, so a new value only affects containers prepared afterwards.
  /// </summary>
  public static readonly DependencyProperty EffectModeProperty =
      DependencyProperty.Register(nameof(EffectMode), typeof(int), typeof(CustomItemsControl), new PropertyMetadata(defaultValue: 1, propertyChangedCallback: null));
  public int EffectMode
  {
    get => (int)GetValue ( EffectModeProperty );
    set => SetValue(EffectModeProperty, value);
  }

  // ========= Items Refreshed events ===========
  protected override void OnItemsSourceChanged ( System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue )
  {
    base.OnItemsSourceChanged ( oldValue, newValue );
  }

  /// <summary>
  /// Expects the container to be a ContentPresenter, which a plain ItemsControl generates for items
  /// that are not UI elements.
  /// </summary>
  protected override void PrepareContainerForItemOverride ( DependencyObject element, object item )
  {
    base.PrepareContainerForItemOverride ( element, item );

    ContentPresenter presentor = element as ContentPresenter;

    // Find index of item and assign Animation effect according to EffectMode:

    int itemIndex = Items.IndexOf ( item );

    // EffectMode==1:
    if ( EffectMode == 1 )
    {
      presentor!.RenderTransform = new TranslateTransform ( );

      DoubleAnimation animation = new DoubleAnimation(fromValue: -80, toValue: 0, duration: new Duration ( TimeSpan.FromMilliseconds ( 300 ) ))
      {
        // Example: index 3 starts at 300 ms and finishes sliding at 600 ms, while its fade runs
        // until 900 ms.
        BeginTime = TimeSpan.FromMilliseconds(itemIndex * 100)
      };
      animation.EasingFunction = new CubicEase ( ) { EasingMode = EasingMode.EaseOut };

      presentor.RenderTransform.BeginAnimation(TranslateTransform.XProperty, animation);
      // Opacity starts at 0 so the item stays hidden through its BeginTime delay until the fade
      // raises it.
      presentor.Opacity = 0;

      DoubleAnimation animOpacity = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(600)))
      {
        BeginTime = TimeSpan.FromMilliseconds(itemIndex * 100)
      };
      presentor.BeginAnimation ( UIElement.OpacityProperty, animOpacity );
    }

    // EffectMode==2:
    if ( EffectMode == 2 )
    {
      presentor!.RenderTransform = new TranslateTransform ( );

      DoubleAnimation animation = new DoubleAnimation(fromValue: -40, toValue: 0, duration: new Duration ( TimeSpan.FromMilliseconds ( 150 ) ))
      {
        // The stagger is half that of mode 1: index 3 starts at 150 ms and finishes sliding at 300
        // ms.
        BeginTime = TimeSpan.FromMilliseconds(itemIndex * 50)
      };
      animation.EasingFunction = new CubicEase ( ) { EasingMode = EasingMode.EaseOut };

      presentor.RenderTransform.BeginAnimation(TranslateTransform.YProperty, animation);
      presentor.Opacity = 0;

      DoubleAnimation animOpacity = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(300)))
      {
        BeginTime = TimeSpan.FromMilliseconds(itemIndex * 50)
      };
      presentor.BeginAnimation ( UIElement.OpacityProperty, animOpacity );
    }
  }
}
