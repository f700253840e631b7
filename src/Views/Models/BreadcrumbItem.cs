/*
 * Describes one breadcrumb entry and how to navigate back to it. An entry is built either from an
 * existing NavigationViewItem, taking its Name and target page type, or from a language resource
 * key whose text is looked up in LanguageManager. Reset re-reads the name from whichever source
 * was used, and show navigates the root NavigationView to ItemType.
 */
using Milevan.Managers;
using System;
using Wpf.Ui.Controls;
using NavigationViewItem = Wpf.Ui.Controls.NavigationViewItem;

namespace Milevan.Views.Models;

public class BreadcrumbItem
{
    public NavigationViewItem Item { get; set; }

    public NavigationView RootNavigation { get; set; }

    public String Name { get; set; }

    /// <summary>When set, <see cref="Name"/> is looked up from the language manager and restored by
    /// <see cref="Reset"/>.</summary>
    public String? ResourceKey { get; set; }

    public Type ItemType { get; set; }

    public BreadcrumbItem(NavigationViewItem item, NavigationView navigationView)
    {
        Item           = item;
        RootNavigation = navigationView;
        Name           = item.Name;
        ItemType       = item.TargetPageType;
    }

    /// <summary>
    /// Breadcrumb entry for a menu tab, named in the currently selected language.
    /// </summary>
    /// <param name="resourceKey">Language resource key.</param>
    /// <param name="itemType">Page type the tab navigates to.</param>
    public BreadcrumbItem(string resourceKey, Type itemType, NavigationView navigationView)
    {
        // This constructor leaves Item unset; Reset reads Item only when ResourceKey is null, so
        // keyed entries never touch it.
        this.RootNavigation = navigationView;
        this.ResourceKey   = resourceKey;
        this.Name           = LanguageManager.Find(resourceKey);
        this.ItemType       = itemType;
    }

    /// <summary>
    /// Re-reads the display name, so a tab follows the selected language.
    /// </summary>
    public void Reset()
    {
        if (ResourceKey is not null)
        {
            this.Name = LanguageManager.Find(ResourceKey);
            return;
        }

        this.Name = this.Item.Name;
    }

    public void show()
    {
        // Keyed entries, the menu tabs, navigate with NavigateWithHierarchy; entries built from an
        // item use plain Navigate.
        if (this.ResourceKey is not null)
        {
            this.RootNavigation.NavigateWithHierarchy(this.ItemType);
        }
        else
        {
            this.RootNavigation.Navigate(this.ItemType);
        }
    }
}
