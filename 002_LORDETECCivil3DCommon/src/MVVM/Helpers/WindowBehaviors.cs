/*
 * Provides two bool attached properties for XAML. IsDraggable lets a mouse-down on an element drag
 * its window, and CloseWindow makes a button close its window. Each change callback adds a shared
 * static handler when the value becomes true and removes it when it becomes false. The handler
 * finds the owning window with Window.GetWindow at event time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.Helpers
{
    public static class WindowBehaviors
    {
        public static readonly DependencyProperty IsDraggableProperty =
            DependencyProperty.RegisterAttached(
                "IsDraggable",
                typeof(bool),
                typeof(WindowBehaviors),
                new PropertyMetadata(false, OnIsDraggableChanged));

        public static bool GetIsDraggable(DependencyObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            return (bool)obj.GetValue(IsDraggableProperty);
        }

        public static void SetIsDraggable(DependencyObject obj, bool value)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            obj.SetValue(IsDraggableProperty, value);
        }

        private static void OnIsDraggableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Objects that are not FrameworkElement are ignored. Because the handler is a single
            // static method, the -= matches the += exactly.
            if (d is FrameworkElement element)
            {
                if ((bool)e.NewValue)
                    element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
                else
                    element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
            }
        }

        private static void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                var window = Window.GetWindow(element);
                // DragMove needs the left button to be pressed, which holds inside this handler.
                // If the element is not inside a Window, nothing happens.
                window?.DragMove();
            }
        }

        // The "CloseWindow" attached property
        public static readonly DependencyProperty CloseWindowProperty =
            DependencyProperty.RegisterAttached(
                "CloseWindow",
                typeof(bool),
                typeof(WindowBehaviors),
                new PropertyMetadata(false, OnCloseWindowChanged));

        public static bool GetCloseWindow(DependencyObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            return (bool)obj.GetValue(CloseWindowProperty);
        }

        public static void SetCloseWindow(DependencyObject obj, bool value)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            obj.SetValue(CloseWindowProperty, value);
        }


        private static void OnCloseWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only Button gets the click handler. The property has no effect on any other element.
            if (d is Button button)
            {
                if ((bool)e.NewValue)
                    button.Click += CloseWindow_Click;
                else
                    button.Click -= CloseWindow_Click;
            }
        }

        private static void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var window = Window.GetWindow(button);
                window?.Close();
            }
        }
    }
}
