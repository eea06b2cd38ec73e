using System.Windows;
using Lanterex.Core.Scenarios;

namespace Lanterex.App;

/// <summary>Сообщение кассиру: заголовок и пояснение.</summary>
public partial class CashierBanner : Window
{
    public CashierBanner()
    {
        InitializeComponent();
    }

    /// <summary>Обновляет текст, если обнаружится следующее событие очереди, пока окно ещё открыто.</summary>
    public void SetMessage(string text)
    {
        // Blank text keeps the current message instead of clearing the banner.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var (subject, rest) = CashierPrompt.Split(text);
        TitleText.Text = CashierPrompt.Sentence(subject);
        BodyText.Text = rest;
        // An empty body is collapsed so it leaves no gap under the title.
        BodyText.Visibility = string.IsNullOrWhiteSpace(rest) ? Visibility.Collapsed : Visibility.Visible;
    }
}
