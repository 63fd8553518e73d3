/*
 * Attached properties that run a bound command when the mouse enters or leaves an element. Setting
 * either property fires its change callback, which attaches one shared static handler to the
 * element's event. When the event fires, the handler reads the command currently attached to the
 * sender and runs it with a null parameter if it can execute.
 */
using System.Windows;
using System.Windows.Input;

namespace LorriTia.Views
{
    /// <summary>
    /// Attached properties that run a command when the mouse enters or leaves an element.
    /// </summary>
    public static class MouseCommands
    {
        public static readonly DependencyProperty EnterCommandProperty =
            DependencyProperty.RegisterAttached("EnterCommand", typeof(ICommand), typeof(MouseCommands),
                new PropertyMetadata(null, OnEnterCommandChanged));

        public static readonly DependencyProperty LeaveCommandProperty =
            DependencyProperty.RegisterAttached("LeaveCommand", typeof(ICommand), typeof(MouseCommands),
                new PropertyMetadata(null, OnLeaveCommandChanged));

        public static ICommand GetEnterCommand(UIElement element)
        {
            return (ICommand)element.GetValue(EnterCommandProperty);
        }

        public static void SetEnterCommand(UIElement element, ICommand value)
        {
            element.SetValue(EnterCommandProperty, value);
        }

        public static ICommand GetLeaveCommand(UIElement element)
        {
            return (ICommand)element.GetValue(LeaveCommandProperty);
        }

        public static void SetLeaveCommand(UIElement element, ICommand value)
        {
            element.SetValue(LeaveCommandProperty, value);
        }

        /// <summary>
        /// Elements that are not UIElements accept the value but never get a handler, so their
        /// command never runs.
        /// </summary>
        private static void OnEnterCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                // Removing before adding keeps exactly one subscription when one command replaces
                // another; setting null only removes it, so nothing runs afterwards.
                if (e.OldValue != null)
                {
                    element.MouseEnter -= OnMouseEnter;
                }
                if (e.NewValue != null)
                {
                    element.MouseEnter += OnMouseEnter;
                }
            }
        }

        private static void OnLeaveCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                if (e.OldValue != null)
                {
                    element.MouseLeave -= OnMouseLeave;
                }
                if (e.NewValue != null)
                {
                    element.MouseLeave += OnMouseLeave;
                }
            }
        }

        /// <summary>
        /// The command is read when the event fires, not when subscribed, so a later replacement
        /// takes effect at once.
        /// </summary>
        private static void OnMouseEnter(object sender, MouseEventArgs e)
        {
            Execute(GetEnterCommand((UIElement)sender));
        }

        private static void OnMouseLeave(object sender, MouseEventArgs e)
        {
            Execute(GetLeaveCommand((UIElement)sender));
        }

        private static void Execute(ICommand command)
        {
            // A null command or a false CanExecute skips the call silently.
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }
}
