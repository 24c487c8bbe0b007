/*
 * Two attached boolean properties let XAML add window behavior to elements. IsDraggable makes a
 * left mouse press on any FrameworkElement drag its hosting window, and CloseWindow makes a Button
 * close its hosting window when clicked. Each change callback adds or removes a static handler,
 * and the handler finds the window with Window.GetWindow when the event fires.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace LORDETEC.Civil3D.Common.MVVM.Helpers
{
    public static class WindowBehaviors
    {
        #region IsDraggable Attached Property

        /// <summary>
        /// The default is false. The callback runs only when the value actually changes, so setting
        /// true twice does not add the handler twice.
        /// </summary>
        public static readonly DependencyProperty IsDraggableProperty =
            DependencyProperty.RegisterAttached(
                "IsDraggable",
                typeof(bool),
                typeof(WindowBehaviors),
                new PropertyMetadata(false, OnIsDraggableChanged));

        public static bool GetIsDraggable(DependencyObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            return (bool)obj.GetValue(IsDraggableProperty);
        }

        public static void SetIsDraggable(DependencyObject obj, bool value)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            obj.SetValue(IsDraggableProperty, value);
        }

        private static void OnIsDraggableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Objects that are not FrameworkElements accept the value but get no behavior.
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                {
                    element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
                }
                else
                {
                    element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
                }
            }
        }

        private static void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                var window = Window.GetWindow(element);
                // GetWindow returns null for an element not hosted in a Window, and then nothing
                // happens. DragMove is called from the press handler because it needs the left
                // button to be down.
                window?.DragMove();
            }
        }

        #endregion

        #region CloseWindow Attached Property

        public static readonly DependencyProperty CloseWindowProperty =
            DependencyProperty.RegisterAttached(
                "CloseWindow",
                typeof(bool),
                typeof(WindowBehaviors),
                new PropertyMetadata(false, OnCloseWindowChanged));

        public static bool GetCloseWindow(DependencyObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            return (bool)obj.GetValue(CloseWindowProperty);
        }

        public static void SetCloseWindow(DependencyObject obj, bool value)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            obj.SetValue(CloseWindowProperty, value);
        }

        private static void OnCloseWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only Buttons get the Click handler. On other elements the value is stored with no
            // effect.
            if (d is Button button)
            {
                if ((bool)e.NewValue)
                {
                    button.Click += CloseWindow_Click;
                }
                else
                {
                    button.Click -= CloseWindow_Click;
                }
            }
        }

        private static void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var window = Window.GetWindow(button);
                // Close runs the window's normal closing sequence, so a Closing handler can still
                // cancel it.
                window?.Close();
            }
        }

        #endregion
    }
}
