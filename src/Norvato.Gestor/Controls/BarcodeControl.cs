/*
 * Draws a one-dimensional barcode from a BarcodeData value. Setting Data runs a change callback
 * that copies the value into a private field and requests a redraw. OnRender then scales the
 * module widths to the control's width and draws the even-indexed modules as black bars. It prints
 * the data's text under the bars.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Controls;

public sealed class BarcodeControl : FrameworkElement
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(BarcodeData), typeof(BarcodeControl), new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Mirrors the dependency property so OnRender reads a plain field; in this code only
    /// OnDataChanged assigns it.
    /// </summary>
    private BarcodeData? data;

    public BarcodeControl()
    {
        // Keeps bars or text that don't fit from drawing outside the control's area.
        ClipToBounds = true;
    }

    public BarcodeData? Data
    {
        get => (BarcodeData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // The white background is drawn before this check, so a control with no data, no modules
        // or no size shows plain white.
        if (data is null || data.ModuleWidths.Count == 0 || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var totalUnits = data.ModuleWidths.Sum();
        // Example: module widths summing to 100 on a 200 px control give unit 2, so a module of
        // width 3 spans 6 px.
        var unit = ActualWidth / totalUnits;
        var x = 0d;
        // Bars take 72% of the height but at least 1 px, e.g. 50 px high gives 36 px bars.
        var barHeight = Math.Max(1, ActualHeight * 0.72);
        var brush = new SolidColorBrush(Colors.Black);

        for (var index = 0; index < data.ModuleWidths.Count; index++)
        {
            var width = data.ModuleWidths[index] * unit;
            // Odd indices are gaps: nothing is drawn, but x still advances by their width.
            if (index % 2 == 0)
            {
                drawingContext.DrawRectangle(brush, null, new Rect(x, 0, width, barHeight));
            }

            x += width;
        }

        var text = new FormattedText(
            data.Text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            10,
            Brushes.Black,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Text sits 2 px below the bars but is pulled up so its bottom stays inside the control,
        // e.g. height 50, bars 36, text 14 high gives y = min(38, 36) = 36.
        drawingContext.DrawText(text, new Point(2, Math.Min(barHeight + 2, ActualHeight - text.Height)));
    }

    private static void OnDataChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is BarcodeControl control)
        {
            // The as cast yields null when the value is cleared, which leaves OnRender drawing
            // only the white background.
            control.data = args.NewValue as BarcodeData;
            control.InvalidateVisual();
        }
    }
}
