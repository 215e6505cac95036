/*
 * Decides whether a navigation link matches the current page by reading ViewData["Navigation"] as
 * a "Controller-Page" string. It compares that string's parts with the link's controller and
 * optional action. IsActive returns the CSS class on a match and an empty string otherwise.
 * IsActivePage returns the same decision as a bool.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

namespace WSM.Helpers
{
    public static class HelperExtensions
    {
        public static string IsActive(this IHtmlHelper html,
                                 string controller = null,
                                 string action = null,
                                 string cssClass = "active text-active-info")
        {
            if (html.ViewData["Navigation"] == null)
            {
                return string.Empty;
            }

            var text = html.ViewData["Navigation"].ToString();
            // Splitting "Users-Edit" gives controller "Users" and page "Edit". A value with no
            // hyphen leaves the page null, and any third part is ignored.
            var navigationItems = text.Split('-');
            var currentController = navigationItems[0];
            var currentPage = navigationItems.Length > 1 ? navigationItems[1] : null;

            // A link with no controller never matches, even though the parameter defaults to null.
            if (string.IsNullOrEmpty(controller))
            {
                return string.Empty;
            }

            if (controller != currentController)
            {
                return string.Empty;
            }

            // An empty action matches every page of the controller. Comparisons are ordinal and
            // case-sensitive, so "users" does not match "Users".
            if (!string.IsNullOrEmpty(action) && action != currentPage)
            {
                return string.Empty;
            }

            return cssClass;
        }

        /// <summary>
        /// Follows IsActive step for step, so any change to the matching rules has to be made in
        /// both methods.
        /// </summary>
        public static bool IsActivePage(this IHtmlHelper html,
                                 string controller = null,
                                 string action = null)
        {
            if (html.ViewData["Navigation"] == null)
            {
                return false;
            }

            var text = html.ViewData["Navigation"].ToString();
            var navigationItems = text.Split('-');
            var currentController = navigationItems[0];
            var currentPage = navigationItems.Length > 1 ? navigationItems[1] : null;

            if (string.IsNullOrEmpty(controller))
            {
                return false;
            }

            if (controller != currentController)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(action) && action != currentPage)
            {
                return false;
            }

            return true;
        }
    }
}
