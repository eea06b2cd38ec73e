/*
 * Builds a modal picker with one clickable tile per scenario, in list order, plus an optional
 * cashier-number subtitle. A tile click stores that scenario's id and closes the window.
 * PickScenario shows the window modally and returns the stored id, or null when the window closes
 * any other way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanterex.Contracts.Scenarios;

namespace Lanterex.App;

/// <summary>
/// Выбор сценария: по плитке на сценарий, имя сценария РЯДОМ с иконкой. Под заголовком — «Касса № N».
/// </summary>
public partial class ScenarioPickerWindow : Window
{
    /// <summary>
    /// Set only by a tile click and cleared by OnClose, so closing the window any other way also
    /// leaves null.
    /// </summary>
    private string? _selected;

    public ScenarioPickerWindow(IReadOnlyList<ScenarioDoc> scenarios, int shortId)
    {
        InitializeComponent();
        // A shortId of zero or less hides the subtitle; for example, 3 shows "Касса № 3".
        SubText.Text = shortId > 0 ? $"Касса № {shortId}" : "";
        SubText.Visibility = shortId > 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var s in scenarios) TilesHost.Children.Add(BuildTile(s));

        // Positioning happens on Loaded because ActualWidth and ActualHeight are only known after
        // layout.
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            // The top edge never goes above 20 px below the work area; for example, a 700 px
            // window in a 680 px area gives (680-700)/2 = -10, which is clamped to 20.
            Top = wa.Top + Math.Max(20, (wa.Height - ActualHeight) / 2);
            Activate();
        };
    }

    /// <summary>Показать и вернуть YAML id выбранного сценария (null — закрыто без выбора).</summary>
    public string? PickScenario()
    {
        // ShowDialog blocks until Close, so _selected is final when it is read.
        ShowDialog();
        return _selected;
    }

    private UIElement BuildTile(ScenarioDoc s)
    {
        // В плитке имя (CashierTitle, крупно; если его нет — Name) и, если задано, пояснение (CashierHint).
        var icon = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(s.CashierIcon) ? "🔧" : s.CashierIcon,
            FontSize = 34,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 16, 0),
        };
        var title = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(s.CashierTitle) ? s.Name : s.CashierTitle,
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
        };
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(title);
        if (!string.IsNullOrWhiteSpace(s.CashierHint))
            words.Children.Add(new TextBlock
            {
                Text = s.CashierHint, FontSize = 13,
                Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(words, 1);
        grid.Children.Add(icon);
        grid.Children.Add(words);

        var btn = new Button
        {
            Content = grid,
            MinHeight = 92,
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(16, 12, 16, 12),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // The id is read once when the tile is built, so the handler does not depend on s
        // afterwards.
        var id = s.Id;
        btn.Click += (_, _) => { _selected = id; Close(); };
        return btn;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        _selected = null;
        Close();
    }
}
