/*
 * Builds small WPF visuals in code: a hover lift for a Border, a pill-shaped text label and a
 * section header with an accent bar. Theme brushes are looked up in application resources with
 * TryFindResource, which returns null when a key is absent. Where a brush is absent, the code
 * keeps the existing brush or falls back to a fixed colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ModUpdater2.Services;

/// <summary>Small WPF helpers: hoverable cards, capsules and section titles.</summary>
public static class UiFx
{
    /// <summary>Subtle lift on hover: swap BorderBrush to PrimaryBrush and animate up by <paramref name="lift"/> px, restore on leave.</summary>
    public static void AttachHoverLift(Border card, double lift = 2.0)
    {
        // Both brushes are resolved once here, so later resource changes do not reach this card.
        var primary = Application.Current.TryFindResource("PrimaryBrush") as Brush;
        var border = Application.Current.TryFindResource("BorderBrush") as Brush;
        var translate = new TranslateTransform();
        // Replaces any RenderTransform the card already had.
        card.RenderTransform = translate;

        card.MouseEnter += (_, _) => {
            // No From value is given, so the animation starts at the current Y; leaving mid-lift
            // reverses smoothly. With lift 2, Y moves to -2 over 150 ms.
            translate.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(-lift, TimeSpan.FromMilliseconds(150)) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                });
            // Any running BorderBrush animation is cleared first, because it would override the
            // local value being set.
            if (primary is not null) { card.BeginAnimation(Border.BorderBrushProperty, null); card.BorderBrush = primary; }
        };
        card.MouseLeave += (_, _) => {
            // Starting this animation replaces the enter animation, and it settles at Y 0.
            translate.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                });
            // If BorderBrush is missing but PrimaryBrush was found, the card keeps the primary
            // brush after leave.
            card.BorderBrush = border ?? card.BorderBrush;
        };
    }

    /// <summary>Small pill (version id, spec, date).</summary>
    public static Border MakeCapsule(string text, System.Windows.Media.Color bg, System.Windows.Media.Color fg)
    {
        var cap = new Border {
            Background = new SolidColorBrush(bg),
            CornerRadius = new System.Windows.CornerRadius(9),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        cap.Child = new TextBlock {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(fg),
        };
        return cap;
    }

    /// <summary>
    /// Section title with a 4 px PrimaryBrush accent bar.
    /// </summary>
    public static UIElement SectionTitle(string text)
    {
        // VerticalAlignment.Stretch inside the horizontal StackPanel makes the bar as tall as the
        // label row; DodgerBlue is used when PrimaryBrush is missing.
        var accent = new Border {
            Width = 4, CornerRadius = new System.Windows.CornerRadius(2),
            Background = Application.Current.TryFindResource("PrimaryBrush") as Brush ?? Brushes.DodgerBlue,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 2, 8, 2),
        };
        var label = new TextBlock {
            Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
        };
        // The bottom margin of 10 separates the title from the content below.
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        sp.Children.Add(accent);
        sp.Children.Add(label);
        return sp;
    }
}
