/*
 * Declares two private records used by the main page and builds the photo thumbnail template at
 * runtime by parsing an inline XAML string. The template binds each thumbnail tile to a photo
 * item's properties.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using PhotoStudio.Models;
using System.Collections.Generic;
namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// Pairs the loaded photo items with a count of entries that were skipped.
    /// </summary>
    private sealed record PhotoLoadResult(IReadOnlyList<PhotoItem> Items, int Skipped);
    /// <summary>
    /// Record equality compares the name and all eleven values, so presets that share a name but
    /// differ in any value are unequal.
    /// </summary>
    private sealed record AdjustmentPreset(
        string Name,
        double Brightness,
        double Contrast,
        double Highlights,
        double Shadows,
        double WhiteBalance,
        double Saturation,
        double Sharpness,
        double Vignette,
        double Temperature,
        double Tint,
        double Texture)
    {
        // The batch-adjust dialog's preset box shows the name.
        public override string ToString() => Name;
    }

    /// <summary>
    /// The Thumbnail binding is one-way and the text fields are read once; IsChecked is two-way, so
    /// ticking a tile writes back to its item.
    /// </summary>
    private const string PhotoThumbnailTemplateXaml = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <Border>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height="*"/>
                        <RowDefinition Height="Auto"/>
                    </Grid.RowDefinitions>
                    <Image Source="{Binding Thumbnail, Mode=OneWay}" Stretch="UniformToFill"/>
                    <StackPanel Grid.Row="1">
                        <TextBlock Text="{Binding FileName, Mode=OneTime}" TextTrimming="CharacterEllipsis"/>
                        <TextBlock Text="{Binding SizeText, Mode=OneTime}"/>
                        <TextBlock Text="{Binding ResolutionText, Mode=OneTime}"/>
                        <TextBlock Text="{Binding CreatedText, Mode=OneTime}"/>
                    </StackPanel>
                    <CheckBox IsChecked="{Binding IsChecked, Mode=TwoWay}" HorizontalAlignment="Right" VerticalAlignment="Top"/>
                </Grid>
            </Border>
        </DataTemplate>
        """;

    private static DataTemplate CreatePhotoThumbnailTemplate()
    {
        // Each call parses the string again and returns a new template.
        return (DataTemplate)XamlReader.Load(PhotoThumbnailTemplateXaml);
    }
}
