using Norvato.Gestor.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Norvato.Gestor.Views;

public partial class ReceiptWindow : Window
{
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
    private readonly ReceiptDocumentData data;

    public ReceiptWindow(ReceiptDocumentData data, bool canPrint, bool canSavePdf)
    {
        this.data = data;
        InitializeComponent();
        LayoutSelector.ItemsSource = new List<ReceiptLayoutOption>
        {
            new("THERMAL", "Térmica 80mm"),
            new("A4", "A4")
        };
        // Setting the index raises OnLayoutChanged, which already builds the document; the
        // UpdateDocument call below keeps the preview filled even so.
        LayoutSelector.SelectedIndex = 0;
        PrintButton.IsEnabled = canPrint;
        PdfButton.IsEnabled = canSavePdf;
        DocumentInfo.Text = $"{data.DocumentTypeText} {data.DocumentNumber}";
        UpdateDocument();
    }

    private void OnLayoutChanged(object sender, SelectionChangedEventArgs e) => UpdateDocument();
    private void OnClose(object sender, RoutedEventArgs e) => Close();
    private void OnPrint(object sender, RoutedEventArgs e) => Print("Comprovante Norvato | Gestor");

    private void OnSavePdf(object sender, RoutedEventArgs e)
    {
        PrintableDocumentFactory.SavePdf(
            CreateDocument(SelectedLayout()),
            $"Comprovante {data.DocumentNumber}",
            "Não foi possível imprimir o comprovante.");
    }

    private void Print(string title)
    {
        PrintableDocumentFactory.Print(
            CreateDocument(SelectedLayout()),
            title,
            "Não foi possível imprimir o comprovante.");
    }

    /// <summary>
    /// Falls back to the thermal layout while nothing is selected, for example if the selection
    /// event fires before an item is set.
    /// </summary>
    private string SelectedLayout() => LayoutSelector.SelectedItem is ReceiptLayoutOption option ? option.Code : "THERMAL";

    private void UpdateDocument()
    {
        // A new document is built for every layout change; print and PDF also rebuild from the
        // current selection rather than reusing the preview instance.
        Viewer.Document = PrintableDocumentFactory.BuildViewerDocument(CreateDocument(SelectedLayout()));
    }

    private FlowDocument CreateDocument(string layout)
    {
        var thermal = layout == "THERMAL";
        // Sizes are device-independent units of 1/96 inch: 302 is about 80 mm for the thermal roll
        // and 794 x 1123 is A4 (8.27 x 11.69 in). The 1800 thermal height is a long single page so
        // a typical receipt does not split.
        var document = new FlowDocument
        {
            PageWidth = thermal ? 302 : 794,
            PageHeight = thermal ? 1800 : 1123,
            PagePadding = new Thickness(thermal ? 10 : 28),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = thermal ? 10 : 11,
            TextAlignment = TextAlignment.Left
        };

        var panel = new StackPanel();
        panel.Children.Add(CreateHeader(thermal));
        panel.Children.Add(CreateTitle(thermal));
        panel.Children.Add(CreateMeta(thermal));
        panel.Children.Add(thermal ? CreateThermalItems() : CreateA4Items());
        panel.Children.Add(CreateTotals(thermal));
        panel.Children.Add(CreatePayments(thermal));
        panel.Children.Add(CreateFooter(thermal));
        // The whole receipt is one UI block inside the flow document, so text reflow and
        // pagination treat it as a single unit; content taller than the page height is not split
        // across pages.
        document.Blocks.Add(new BlockUIContainer(panel));
        return document;
    }

    private UIElement CreateHeader(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, thermal ? 4 : 8) };
        // The trade name is preferred; the legal name is shown as a second line only when it
        // differs, ignoring case, so it never prints twice.
        var company = string.IsNullOrWhiteSpace(data.TradeName) ? data.LegalName : data.TradeName;
        if (!string.IsNullOrWhiteSpace(company))
        {
            panel.Children.Add(Text(company, thermal ? 13 : 18, FontWeights.Bold, TextAlignment.Center));
        }

        if (!string.IsNullOrWhiteSpace(data.LegalName) && !string.Equals(data.LegalName, company, StringComparison.OrdinalIgnoreCase))
        {
            panel.Children.Add(Text(data.LegalName, thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }

        // A missing or unreadable logo is skipped quietly; CreateLogo returns null instead of
        // throwing.
        if (data.ShowLogoOnDocuments && !string.IsNullOrWhiteSpace(data.LogoPath))
        {
            var image = CreateLogo(thermal ? 48 : 84);
            if (image is not null) panel.Children.Add(image);
        }

        if (!string.IsNullOrWhiteSpace(data.Cnpj))
        {
            panel.Children.Add(Text($"CNPJ: {data.Cnpj}", thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }

        if (!string.IsNullOrWhiteSpace(data.StateRegistration))
        {
            panel.Children.Add(Text($"IE: {data.StateRegistration}", thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }

        if (!string.IsNullOrWhiteSpace(data.AddressText))
        {
            panel.Children.Add(Text(data.AddressText, thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }

        var contact = new[] { data.Phone, data.Email }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        if (contact.Length > 0)
        {
            panel.Children.Add(Text(string.Join(" - ", contact), thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }

        return panel;
    }

    private UIElement CreateTitle(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, thermal ? 4 : 10, 0, thermal ? 4 : 10) };
        panel.Children.Add(Text("NÃO É DOCUMENTO FISCAL", thermal ? 10 : 12, FontWeights.Bold, TextAlignment.Center, brush: Brushes.Firebrick));
        panel.Children.Add(Text(data.DocumentTypeText, thermal ? 11 : 14, FontWeights.Bold, TextAlignment.Center));
        return panel;
    }

    private UIElement CreateMeta(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, thermal ? 4 : 8) };
        panel.Children.Add(Text($"Documento: {data.DocumentNumber}", thermal ? 10 : 11, FontWeights.SemiBold));
        // The issue time is stored in UTC and shown in the machine's local time zone.
        panel.Children.Add(Text($"Data: {data.IssuedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}", thermal ? 10 : 11, FontWeights.Normal));
        if (!string.IsNullOrWhiteSpace(data.CashTerminal))
        {
            panel.Children.Add(Text($"Caixa: {data.CashTerminal}", thermal ? 10 : 11, FontWeights.Normal));
        }
        if (!string.IsNullOrWhiteSpace(data.SellerName))
        {
            panel.Children.Add(Text($"Vendedor: {data.SellerName}", thermal ? 10 : 11, FontWeights.Normal));
        }
        return panel;
    }

    private UIElement CreateThermalItems()
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("------------------------------------------", 10, FontWeights.Normal, muted: true));
        foreach (var item in data.Items)
        {
            panel.Children.Add(Text($"{item.Quantity} x {Money(item.UnitPrice)} = {Money(item.Total)}", 10, FontWeights.Normal));
            panel.Children.Add(Text($"{item.ProductName} {Variant(item)}".Trim(), 10, FontWeights.Normal));
            if (item.Discount > 0) panel.Children.Add(Text($"Desconto: {Money(item.Discount)}", 10, FontWeights.Normal, muted: true));
            // Only items whose kind text is not exactly "Venda" get an extra type line, for
            // example items returned in an exchange.
            if (item.KindText != "Venda") panel.Children.Add(Text($"Tipo: {item.KindText}", 10, FontWeights.SemiBold));
        }
        panel.Children.Add(Text("------------------------------------------", 10, FontWeights.Normal, muted: true));
        return panel;
    }

    private UIElement CreateA4Items()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

        AddHeaderCell(grid, 0, "Qtd.");
        AddHeaderCell(grid, 1, "Produto");
        AddHeaderCell(grid, 2, "Unit.");
        AddHeaderCell(grid, 3, "Desc.");
        AddHeaderCell(grid, 4, "Total");

        foreach (var item in data.Items)
        {
            // Each item is its own nested grid spanning all five columns, rebuilt with the outer
            // column widths copied, so a wrapped product name grows only that item's row and the
            // money columns stay aligned with the header.
            var row = new Grid();
            for (var index = 0; index < 5; index++)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = grid.ColumnDefinitions[index].Width });
            }
            AddCell(row, 0, item.Quantity.ToString(Culture));
            // A4 always shows the kind in brackets, while thermal prints it only for non-"Venda"
            // items.
            AddCell(row, 1, $"{item.ProductName} {Variant(item)} [{item.KindText}]".Trim(), wrap: true);
            AddCell(row, 2, Money(item.UnitPrice), alignRight: true);
            AddCell(row, 3, Money(item.Discount), alignRight: true);
            AddCell(row, 4, Money(item.Total), alignRight: true);
            // Rows are appended after the header row, so the item at position n lands in grid row
            // n + 1.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(row, grid.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(row, 5);
            grid.Children.Add(row);
        }

        return grid;
    }

    private UIElement CreateTotals(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, thermal ? 4 : 8, 0, 0) };
        // A4 left-pads labels to 18 characters as a rough column; thermal right-aligns "label:"
        // plus amount instead. A null label would throw on PadRight here.
        panel.Children.Add(Text($"{(thermal ? data.SubtotalLabel + ":" : data.SubtotalLabel.PadRight(18))}{Money(data.Subtotal)}", thermal ? 10 : 12, data.IsExchange ? FontWeights.Normal : FontWeights.SemiBold, alignRight: thermal));
        if (data.Discount > 0)
        {
            panel.Children.Add(Text($"Desconto:{Money(data.Discount)}", thermal ? 10 : 12, FontWeights.Normal, alignRight: thermal));
        }
        panel.Children.Add(Text($"{(thermal ? data.TotalLabel + ":" : data.TotalLabel.PadRight(18))}{Money(data.Total)}", thermal ? 12 : 14, FontWeights.Bold, alignRight: thermal));
        // The sign of ChangeAmount picks the color (negative red, positive green), while the
        // amount itself is printed without its sign; zero hides the line.
        if (data.ChangeAmount != 0)
        {
            panel.Children.Add(Text($"{(thermal ? data.DifferenceLabel + ":" : data.DifferenceLabel.PadRight(18))}{Money(Math.Abs(data.ChangeAmount))}", thermal ? 11 : 13, FontWeights.SemiBold, alignRight: thermal, brush: data.ChangeAmount < 0 ? Brushes.Firebrick : Brushes.DarkGreen));
        }
        return panel;
    }

    private UIElement CreatePayments(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, thermal ? 6 : 10, 0, 0) };
        // With no payments the empty panel is still returned, so the section's top margin remains.
        if (data.Payments.Count == 0) return panel;
        panel.Children.Add(Text(thermal ? "Pagamentos" : "FORMAS DE PAGAMENTO", thermal ? 10 : 11, FontWeights.SemiBold, muted: !thermal));
        foreach (var payment in data.Payments)
        {
            var reference = string.IsNullOrWhiteSpace(payment.Reference) ? string.Empty : $" ({payment.Reference})";
            panel.Children.Add(Text($"- {payment.Name}{reference}: {Money(payment.Amount)}", thermal ? 10 : 11, FontWeights.Normal, alignRight: thermal));
        }
        return panel;
    }

    private UIElement CreateFooter(bool thermal)
    {
        var panel = new StackPanel { Margin = new Thickness(0, thermal ? 8 : 14, 0, 0) };
        panel.Children.Add(Text("------------------------------------------", thermal ? 10 : 10, FontWeights.Normal, muted: true, center: true));
        if (!string.IsNullOrWhiteSpace(data.FooterText))
        {
            panel.Children.Add(Text(data.FooterText, thermal ? 9 : 10, FontWeights.Normal, TextAlignment.Center, muted: true));
        }
        panel.Children.Add(Text("Obrigado pela preferência!", thermal ? 10 : 11, FontWeights.SemiBold, TextAlignment.Center));
        return panel;
    }

    private Image? CreateLogo(double height)
    {
        try
        {
            if (!File.Exists(data.LogoPath)) return null;
            var image = new Image
            {
                Height = height,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open after
            // loading; Freeze makes the bitmap read-only and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // A relative logo path is resolved against the process's current directory.
            bitmap.UriSource = new Uri(Path.GetFullPath(data.LogoPath), UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void AddHeaderCell(Grid grid, int column, string text)
    {
        // Only the first header cell (column 0) opens a new auto-height row, so later cells share
        // it; the count check keeps the row index from being -1 if a caller starts at another
        // column.
        if (column == 0 || grid.RowDefinitions.Count == 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        var cell = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 10, Margin = new Thickness(2), TextDecorations = System.Windows.TextDecorations.Underline };
        Grid.SetColumn(cell, column);
        Grid.SetRow(cell, grid.RowDefinitions.Count - 1);
        grid.Children.Add(cell);
    }

    private static void AddCell(Grid row, int column, string text, bool alignRight = false, bool wrap = false)
    {
        var cell = new TextBlock
        {
            Text = text,
            FontSize = 10,
            Margin = new Thickness(2),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextAlignment = alignRight ? TextAlignment.Right : TextAlignment.Left
        };
        Grid.SetColumn(cell, column);
        row.Children.Add(cell);
    }

    private static TextBlock Text(string text, double fontSize, FontWeight fontWeight, TextAlignment alignment = TextAlignment.Left, bool muted = false, bool alignRight = false, bool center = false, Brush? brush = null)
    {
        var value = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = fontWeight,
            TextAlignment = center ? TextAlignment.Center : alignRight ? TextAlignment.Right : alignment,
            Foreground = brush ?? (muted ? Brushes.DimGray : Brushes.Black),
            Margin = new Thickness(0, 1, 0, 1)
        };
        return value;
    }

    private static string Variant(ReceiptItemSnapshot item)
    {
        // Blank parts are dropped before joining, so for example code "X1", no size and color
        // "Azul" gives "- X1 / Azul".
        var variants = new[] { item.VariantCode, item.SizeName, item.ColorName }.Where(value => !string.IsNullOrWhiteSpace(value));
        return variants.Any() ? $"- {string.Join(" / ", variants)}" : string.Empty;
    }

    /// <summary>
    /// Currency uses pt-BR no matter the machine culture, so 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C2", Culture);
}
