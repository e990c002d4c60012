/*
 * A Grid whose pointer cursor can be set or bound through a dependency property; the change
 * callback turns each new shape into a system cursor.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PhotoStudio.Controls;

public sealed class CursorBorder : Grid
{
    public static readonly DependencyProperty CursorShapeProperty =
        DependencyProperty.Register(
            nameof(CursorShape),
            typeof(InputSystemCursorShape),
            typeof(CursorBorder),
            new PropertyMetadata(InputSystemCursorShape.Arrow, OnCursorShapeChanged)
        );

    public InputSystemCursorShape CursorShape
    {
        get => (InputSystemCursorShape)GetValue(CursorShapeProperty);
        set => SetValue(CursorShapeProperty, value);
    }

    private static void OnCursorShapeChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is CursorBorder border &&
            args.NewValue is InputSystemCursorShape shape)
        {
            // ProtectedCursor is protected, so it can only be set from within a subclass like this
            // one.
            border.ProtectedCursor = InputSystemCursor.Create(shape);
        }
    }
}
