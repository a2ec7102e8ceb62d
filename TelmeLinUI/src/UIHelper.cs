/*
 * Extension methods for walking WPF trees. One searches the visual tree downward for a matching
 * element, and the other walks the logical tree upward to the hosting window.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace TelmeLin.UI
{
    public static class UIHelper
    {
        /// <summary>
        /// Finds a Child of a given item in the visual tree. 
        /// </summary>
        /// <param name="parent">A direct parent of the queried item.</param>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <returns>The first parent item that matches the submitted type parameter. 
        /// If not matching item can be found, 
        /// a null parent is being returned.</returns>
        public static T FindChild<T>(this DependencyObject parent, Func<T, bool> predicate) where T : DependencyObject
        {
            // Confirm parent is valid. 
            if (parent == null) return null;

            // The starting object itself is tested first, so the search can return the caller's
            // own element.
            if (parent is T && predicate((T)parent))
            {
                return (T)parent;
            }

            // Children are searched depth-first in visual order, so the first match found in a
            // pre-order walk wins, even over a shallower match in a later sibling.
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // The recursion is unbounded, so very deep trees cost one stack frame per level.
                var childItem = child.FindChild(predicate);
                if (childItem != null)
                    return childItem;
            }

            return null;
        }

        public static Window GetParentWindow(this UserControl control)
        {
            // The walk starts at the control's logical parent and follows logical parents, not
            // visual ones. It returns null if the control is detached or not hosted in a Window.
            var parent = control.Parent;
            while (parent != null && !(parent is Window))
            {
                parent = LogicalTreeHelper.GetParent(parent);
            }
            return parent as Window;
        }
    }
}
