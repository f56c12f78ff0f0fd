/*
 * Attached behavior that moves a FrameworkElement into the visual state named by the bindable
 * CurrentState property, using transitions. A state set before the behavior is attached is applied
 * in OnAttached, because the change callback skips it while no element is attached.
 */
using Microsoft.Xaml.Behaviors;
using System.Security.Policy;
using System.Windows;

namespace CryptoApp.WPF.UserControls
{
    public class VisualStateBehavior : Behavior<FrameworkElement>
    {
        public static readonly DependencyProperty CurrentStateProperty =
            DependencyProperty.Register(nameof(CurrentState), typeof(string), typeof(VisualStateBehavior),
                new PropertyMetadata(null, OnCurrentStateChanged));


        public string CurrentState
        {
            get => (string)GetValue(CurrentStateProperty);
            set => SetValue(CurrentStateProperty, value);
        }

        private static void OnCurrentStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is VisualStateBehavior behavior)
            {
                if (behavior.AssociatedObject is not null && e.NewValue is not null)
                {
                    // The result of GoToState is ignored, so a state name the element does not
                    // define changes nothing.
                    VisualStateManager.GoToState(behavior.AssociatedObject, e.NewValue as string, true);
                }
            }
        }


        protected override void OnAttached()
        {
            base.OnAttached();

            if (!string.IsNullOrEmpty(CurrentState))
            {
                VisualStateManager.GoToState(AssociatedObject, CurrentState, true);
            }
        }
    }
}
