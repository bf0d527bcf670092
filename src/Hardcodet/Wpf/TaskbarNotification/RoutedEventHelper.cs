using System;
using System.Windows;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// A helper class that provides methods to perform routed event
    /// operations without knowning whether the target is a <see cref="UIElement"/>
    /// or a <see cref="ContentElement"/>.
    /// </summary>
    static class RoutedEventHelper
    {
        /// <summary>
        /// Raises a specific routed event.
        /// </summary>
        /// <param name="target">The target on which to raise the event.</param>
        /// <param name="args">The arguments containing the event.</param>
        /// <remarks>The method checks whether the target element is a
        /// <see cref="UIElement"/> or a <see cref="ContentElement"/>
        /// and invokes the <see cref="UIElement.RaiseEvent"/> or the
        /// <see cref="ContentElement.RaiseEvent"/> method on the target.</remarks>
        internal static void RaiseEvent(DependencyObject target, RoutedEventArgs args)
        {
            // UIElement and ContentElement share no common base that exposes RaiseEvent, so each
            // type is tried in turn.
            var uiElement = target as UIElement;
            if (uiElement != null) uiElement.RaiseEvent(args);
            else
            {
                var cElement = target as ContentElement;
                // A target that is neither type is silently ignored and the event is not raised.
                if (cElement != null) cElement.RaiseEvent(args);
            }
        }


        /// <summary>
        /// Attaches the handler to whichever of UIElement or ContentElement the element is; any
        /// other DependencyObject is left unchanged.
        /// </summary>
        internal static void AddHandler(DependencyObject element,
            RoutedEvent routedEvent, Delegate handler)
        {
            UIElement uiElement = element as UIElement;
            if (uiElement != null) uiElement.AddHandler(routedEvent, handler);
            else
            {
                ContentElement ceElement = element as ContentElement;
                if (ceElement != null) ceElement.AddHandler(routedEvent, handler);
            }
        }


        /// <summary>
        /// Detaching mirrors AddHandler, so the handler must be removed from the same element it
        /// was added to.
        /// </summary>
        internal static void RemoveHandler(DependencyObject element,
            RoutedEvent routedEvent, Delegate handler)
        {
            UIElement uiElement = element as UIElement;
            if (uiElement != null) uiElement.RemoveHandler(routedEvent, handler);
            else
            {
                ContentElement ceElement = element as ContentElement;
                if (ceElement != null) ceElement.RemoveHandler(routedEvent, handler);
            }
        }
    }
}
