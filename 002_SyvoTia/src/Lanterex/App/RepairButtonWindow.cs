using System.Windows;
using System.Windows.Controls;

namespace Lanterex.App;

/// <summary>
/// Кнопка починки: маленькое окно поверх всех окон, сверху по центру рабочей области, без значка на
/// панели задач. Нажатие — выбор сценария (AppHost).
/// </summary>
internal sealed class RepairButtonWindow : Window
{
    public RepairButtonWindow(Action onPress)
    {
        var button = new Button
        {
            Content = "🔧 Починка кассы",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(18, 6, 18, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        button.Click += (_, _) => onPress();
        Content = button;
        Title = "Lanterex";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top;
        };
    }
}
