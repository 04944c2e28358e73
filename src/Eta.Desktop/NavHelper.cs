/*
 * Defines a bool attached property, false by default, that an element sets to flag itself active.
 * The value is inherited by descendants, and a change triggers a re-render.
 */
using System.Windows;

namespace Eta.Desktop;

/// <summary>
/// Attached-property helper that marks an element as active.
/// </summary>
public static class NavHelper
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached(
            "IsActive", typeof(bool), typeof(NavHelper),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsRender |
                FrameworkPropertyMetadataOptions.Inherits));

    public static void SetIsActive(UIElement element, bool value)
        => element.SetValue(IsActiveProperty, value);

    public static bool GetIsActive(UIElement element)
        => (bool)element.GetValue(IsActiveProperty);
}
