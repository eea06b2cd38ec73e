/*
 * Fills the subscription, family-tariff and promo sections of the main window from the current
 * bootstrap snapshot by setting each control's text, visibility, enabled state and accessibility
 * name. ApplySubscription drives the subscription panel: it hands the three renewal cards to
 * SetRenewalCardsVisibility and ApplyRenewalCard, starts the update pulse when the update button
 * first appears, and on most paths ends by calling ApplyFamilyPresentation. ApplyPromoSection
 * stands apart but reads the same snapshot. The busy flags (_subscriptionRefreshBusy,
 * _paymentBusy, _updateLaunchBusy, _familyBusy, _promoBusy) are only read here, so after changing
 * one the caller must run these methods again for the UI to follow.
 */
using System;
using SyvoTia.Windows.Bootstrap;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Microsoft.Win32;
using WinRT.Interop;

namespace SyvoTia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole subscription panel on each call, so every branch sets each control it
    /// depends on rather than relying on state left by an earlier call.
    /// </summary>
    private void ApplySubscription()
    {
        // The panel is hidden only when there is no valid snapshot but the bootstrap is valid;
        // with an invalid bootstrap it stays visible and shows the placeholder state below.
        var visible = HasValidSubscriptionSnapshot || !_hasValidBootstrap;
        SubscriptionPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            // This early exit skips ApplyFamilyPresentation, so the family cards keep whatever
            // state they had before.
            return;
        }
        SubscriptionFeedbackTextBlock.Visibility = Visibility.Collapsed;

        // Placeholder state while there is no snapshot: an ellipsis glyph in the muted color, a
        // status-refresh title, the card disabled, and no days, renewal cards or update button.
        if (!HasValidSubscriptionSnapshot)
        {
            SubscriptionShieldIcon.Visibility = Visibility.Collapsed;
            SubscriptionStatusFallbackIcon.Text = "…";
            SubscriptionStatusFallbackIcon.Foreground = new SolidColorBrush(Muted);
            SubscriptionStatusFallbackIcon.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI");
            SubscriptionStatusFallbackIcon.Visibility = Visibility.Visible;
            SubscriptionTitleTextBlock.Text = "Обновляем статус…";
            SubscriptionDescriptionTextBlock.Visibility = Visibility.Collapsed;
            SubscriptionDaysPanel.Visibility = Visibility.Collapsed;
            SubscriptionStatusCard.IsEnabled = false;
            SetRenewalCardsVisibility(false);
            SubscriptionUpdateButton.Visibility = Visibility.Collapsed;
            // Called even in the placeholder state; without a valid snapshot it treats the family
            // as null, which collapses every family card.
            ApplyFamilyPresentation();
            return;
        }

        // Active needs both the Ready state and a non-blank XrayUuid; renewal only needs a
        // non-blank email, so an inactive account with an email is offered renewal.
        var isActive = _bootstrap.State == BootstrapState.Ready && !string.IsNullOrWhiteSpace(_bootstrap.XrayUuid);
        var canRenew = !string.IsNullOrWhiteSpace(_bootstrap.Email);
        SubscriptionSectionTitleTextBlock.Text = _bootstrap.Family?.Role switch
        {
            FamilyRole.Root or FamilyRole.Child => "Подписка - тариф Семейный",
            FamilyRole.Classic => "Подписка - тариф Стандартный",
            _ => "Подписка",
        };
        // Root and Child roles share the family image and a 42-pixel size; every other role,
        // including a null family, gets the shield image at 32.
        SubscriptionShieldIcon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(_bootstrap.Family?.Role is FamilyRole.Root or FamilyRole.Child
            ? "ms-appx:///Assets/Subscription/subscription-family-active.png"
            : "ms-appx:///Assets/Subscription/subscription-shield.png"));
        SubscriptionShieldIcon.Height = SubscriptionShieldIcon.Width =
            _bootstrap.Family?.Role is FamilyRole.Root or FamilyRole.Child ? 42 : 32;
        SubscriptionShieldIcon.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
        // The fallback icon is reset to the warning glyph, font and color here because the
        // placeholder branch may have left the ellipsis setup on it.
        SubscriptionStatusFallbackIcon.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
        SubscriptionStatusFallbackIcon.Text = "⚠";
        SubscriptionStatusFallbackIcon.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI Symbol");
        SubscriptionStatusFallbackIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 209, 117, 5));
        // Three outcomes: active; inactive with an email means the subscription is not active;
        // inactive without an email asks the user to register.
        SubscriptionTitleTextBlock.Text = isActive ? "Подписка активна" : canRenew ? "Подписка не активна" : "Требуется регистрация";
        // The description is empty when active, and the next line collapses it in that case.
        SubscriptionDescriptionTextBlock.Text = canRenew && !isActive ? "VPN недоступен"
            : !canRenew && !isActive ? "Укажите email, чтобы получить пробный доступ" : string.Empty;
        SubscriptionDescriptionTextBlock.Visibility = string.IsNullOrEmpty(SubscriptionDescriptionTextBlock.Text) ? Visibility.Collapsed : Visibility.Visible;
        if (isActive && _bootstrap.ExpiresAt is { } expiresAt)
        {
            // The day count uses the UTC calendar date and is clamped at zero: expiry day number
            // 100 with today at 97 gives 3, and today at 102 gives -2, shown as 0.
            var days = Math.Max(0, expiresAt.DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber);
            SubscriptionDaysNumberTextBlock.Text = days.ToString();
            SubscriptionDaysWordTextBlock.Text = DaysWord(days);
            SubscriptionDaysPanel.Visibility = Visibility.Visible;
        }
        else
        {
            SubscriptionDaysPanel.Visibility = Visibility.Collapsed;
        }
        SubscriptionRefreshProgress.Visibility = _subscriptionRefreshBusy ? Visibility.Visible : Visibility.Collapsed;
        // While a refresh is running, the progress indicator takes the place of the days panel
        // even for an active subscription.
        if (_subscriptionRefreshBusy)
        {
            SubscriptionDaysPanel.Visibility = Visibility.Collapsed;
        }
        SubscriptionStatusCard.IsEnabled = true;

        var offers = _bootstrap.RenewalOptions;
        // Cards appear only for non-Child roles with an email and exactly three offers; the offers
        // are mapped to cards by index: 0 to the year card, 1 to three months, 2 to one month.
        var showRenewalCards =
            _bootstrap.Family?.Role != FamilyRole.Child &&
            canRenew &&
            offers is { Count: 3 };
        SetRenewalCardsVisibility(showRenewalCards);
        if (showRenewalCards)
        {
            ApplyRenewalCard(offers![0], SubscriptionRenew12Button, SubscriptionRenew12AmountTextBlock,
                SubscriptionRenew12ListAmountTextBlock, SubscriptionRenew12PeriodDiscountTextBlock, "Продлить на год");
            ApplyRenewalCard(offers[1], SubscriptionRenew3Button, SubscriptionRenew3AmountTextBlock,
                SubscriptionRenew3ListAmountTextBlock, SubscriptionRenew3PeriodDiscountTextBlock, "Продлить на 3 месяца");
            // The monthly card passes no period-discount block, so it never shows a savings label.
            ApplyRenewalCard(offers[2], SubscriptionRenew1Button, SubscriptionRenew1AmountTextBlock,
                SubscriptionRenew1ListAmountTextBlock, null, "Продлить на месяц");
        }

        // An update is offered only when the server's build number is higher than this build's and
        // a download URI is present.
        var updateAvailable = _bootstrap.WindowsLatestBuildNumber is { } latestBuild &&
                              latestBuild > Build.BuildInformation.BuildNumberValue &&
                              _bootstrap.WindowsDownloadUri is not null;
        SubscriptionUpdateButton.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;
        // The pulse starts only when the button goes from hidden to visible, so repeated calls
        // while it stays visible do not start another storyboard.
        if (updateAvailable && !_updateCardWasVisible)
        {
            PlayUpdatePulse();
        }
        _updateCardWasVisible = updateAvailable;
        // The button is disabled while a launch is in progress, and its progress indicator is
        // shown instead.
        SubscriptionUpdateButton.IsEnabled = updateAvailable && !_updateLaunchBusy;
        SubscriptionUpdateProgress.Visibility = _updateLaunchBusy ? Visibility.Visible : Visibility.Collapsed;
        ApplyFamilyPresentation();
    }

    /// <summary>
    /// Sets the family tariff, family code, device count and child cards from the family role, and
    /// hides everything when there is no valid snapshot.
    /// </summary>
    private void ApplyFamilyPresentation()
    {
        var family = HasValidSubscriptionSnapshot ? _bootstrap.Family : null;
        var role = family?.Role;
        // The tariff toggle is shown to a Root, or to a Classic account whose family tariff is
        // available; Child never sees it.
        var showTariffToggle = family is not null && (role == FamilyRole.Root ||
                                                      (role == FamilyRole.Classic && family.Available));
        SubscriptionFamilyTariffCard.Visibility = showTariffToggle ? Visibility.Visible : Visibility.Collapsed;
        FamilyCodeCard.Visibility = role == FamilyRole.Root && family?.FamilyRefId is not null
            ? Visibility.Visible : Visibility.Collapsed;
        FamilyDevicesCard.Visibility = role == FamilyRole.Root && family?.TotalDevices is not null && family.MaxDevices is not null
            ? Visibility.Visible : Visibility.Collapsed;
        FamilyChildCard.Visibility = role == FamilyRole.Child ? Visibility.Visible : Visibility.Collapsed;
        // Setting IsOn can raise the ToggleSwitch's Toggled event; _applyingFamilyUi is true only
        // for this programmatic assignment.
        _applyingFamilyUi = true;
        FamilyTariffToggle.IsOn = role == FamilyRole.Root;
        _applyingFamilyUi = false;
        // showTariffToggle being true implies a non-null family, and the && short-circuits before
        // family! is reached otherwise.
        FamilyTariffToggle.IsEnabled = showTariffToggle && family!.Available && !_familyBusy;
        // While a family operation is busy, the visible toggle is swapped for a progress ring.
        FamilyTariffToggle.Visibility = _familyBusy && showTariffToggle ? Visibility.Collapsed : Visibility.Visible;
        FamilyTariffProgressRing.Visibility = _familyBusy && showTariffToggle ? Visibility.Visible : Visibility.Collapsed;
        // Root fills the code and device counts; with a MaxDevices of 5 the maximum reads "из 5",
        // and missing values become empty text.
        if (role == FamilyRole.Root && family is not null)
        {
            FamilyCodeTextBlock.Text = family.FamilyRefId is null ? string.Empty : FamilyCode.Format(family.FamilyRefId);
            FamilyDevicesNumberTextBlock.Text = family.TotalDevices?.ToString() ?? string.Empty;
            FamilyDevicesMaximumTextBlock.Text = family.MaxDevices is { } max ? $"из {max}" : string.Empty;
            FamilyCodeCard.IsEnabled = !_familyBusy;
        }

        if (role == FamilyRole.Child && family is not null)
        {
            // A Broken child link changes both the message and its color, and the leave button is
            // usable only when the family is available and not busy.
            FamilyChildDescriptionTextBlock.Text = family.Broken
                ? "Связь с корневым устройством недоступна"
                : "Устройство подключено";
            FamilyChildDescriptionTextBlock.Foreground = new SolidColorBrush(family.Broken
                ? Microsoft.UI.ColorHelper.FromArgb(255, 255, 160, 0)
                : Microsoft.UI.ColorHelper.FromArgb(255, 201, 216, 250));
            FamilyLeaveButton.IsEnabled = family.Available && !_familyBusy;
            FamilyLeaveButton.Visibility = _familyBusy ? Visibility.Collapsed : Visibility.Visible;
            FamilyChildProgressRing.Visibility = _familyBusy ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // For non-Child roles the leave button and child ring go back to their idle state, so
            // a busy state left from an earlier Child render is not shown.
            FamilyLeaveButton.Visibility = Visibility.Visible;
            FamilyChildProgressRing.Visibility = Visibility.Collapsed;
        }

        // The inline family error is shown whatever the role; a whitespace-only message is
        // collapsed.
        FamilyFeedbackTextBlock.Text = _familyInlineError ?? string.Empty;
        FamilyFeedbackTextBlock.Visibility = string.IsNullOrWhiteSpace(_familyInlineError)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The three renewal buttons are always shown or hidden together.
    /// </summary>
    private void SetRenewalCardsVisibility(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SubscriptionRenew12Button.Visibility = visibility;
        SubscriptionRenew3Button.Visibility = visibility;
        SubscriptionRenew1Button.Visibility = visibility;
    }

    /// <summary>
    /// Fills one renewal card from an offer: the price, the struck list price, an optional savings
    /// label and the card's accessibility name.
    /// </summary>
    private void ApplyRenewalCard(
        RenewalOption option,
        Microsoft.UI.Xaml.Controls.Button card,
        TextBlock amount,
        TextBlock listAmount,
        TextBlock? periodDiscount,
        string period)
    {
        card.IsEnabled = true;
        // The card stays enabled in appearance but ignores pointer input while a payment or a
        // refresh is running.
        card.IsHitTestVisible = !_paymentBusy && !_subscriptionRefreshBusy;

        amount.Text = FormatRenewalAmount(option.Amount);
        // A card counts as discounted only when Amount is below ListAmount, for example 900
        // against 1000; the list price then appears in parentheses.
        var discounted = option.Amount < option.ListAmount;
        listAmount.Text = discounted ? "(" + FormatRenewalAmount(option.ListAmount) + ")" : string.Empty;
        listAmount.Visibility = discounted ? Visibility.Visible : Visibility.Collapsed;

        if (periodDiscount is not null)
        {
            // A PeriodDiscount of zero or less hides the savings label, so only positive values
            // are shown as a percentage.
            periodDiscount.Text = option.PeriodDiscount > 0
                ? $"Экономия {option.PeriodDiscount} %" : string.Empty;
            periodDiscount.Visibility = option.PeriodDiscount > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Screen readers get the period and price, plus the former price when discounted, because
        // the visual strike-through is not spoken.
        AutomationProperties.SetName(card, discounted
            ? $"{period}, {amount.Text}; прежняя цена {FormatRenewalAmount(option.ListAmount)}"
            : period + ", " + amount.Text);
    }

    /// <summary>
    /// Formats as currency with two decimals in the current UI culture, so the symbol and
    /// separators follow the user's locale.
    /// </summary>
    private static string FormatRenewalAmount(decimal amount) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:C2}", amount);

    /// <summary>
    /// Three rings are staggered 380 ms apart; each fades from its own starting opacity to 0 while
    /// scaling from 0.64 to 1.85 over 1400 ms, forever.
    /// </summary>
    private void PlayUpdatePulse()
    {
        var rings = new (UIElement Circle, ScaleTransform Scale, TimeSpan Begin, double From)[]
        {
            (UpdatePulseRingOne, UpdatePulseRingOneScale, TimeSpan.Zero, 0.72),
            (UpdatePulseRingTwo, UpdatePulseRingTwoScale, TimeSpan.FromMilliseconds(380), 0.58),
            (UpdatePulseRingThree, UpdatePulseRingThreeScale, TimeSpan.FromMilliseconds(760), 0.42),
        };
        var story = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        foreach (var ring in rings)
        {
            // Each ring is reset to invisible at base scale so it stays hidden until its BeginTime
            // delay runs out.
            ring.Circle.Opacity = 0;
            ring.Scale.ScaleX = ring.Scale.ScaleY = 0.64;
            var opacity = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = ring.From,
                To = 0,
                BeginTime = ring.Begin,
                Duration = TimeSpan.FromMilliseconds(1400),
                RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacity, ring.Circle);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacity, nameof(UIElement.Opacity));
            story.Children.Add(opacity);
            // ScaleX and ScaleY get separate animations with identical timing, which keeps the
            // ring scaling evenly.
            foreach (var property in new[] { nameof(ScaleTransform.ScaleX), nameof(ScaleTransform.ScaleY) })
            {
                var scale = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
                {
                    From = 0.64,
                    To = 1.85,
                    BeginTime = ring.Begin,
                    Duration = TimeSpan.FromMilliseconds(1400),
                    RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
                };
                Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scale, ring.Scale);
                Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scale, property);
                story.Children.Add(scale);
            }
        }
        story.Begin();
    }

    /// <summary>
    /// Loaded can fire again when the card is reattached, so the flag makes sure the shimmer is
    /// started only once.
    /// </summary>
    private void FamilyCodeCard_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_familyCodeShimmerStarted)
        {
            return;
        }
        _familyCodeShimmerStarted = true;
        // Moves the gradient transform from -0.35 to 0.35 and back, 2400 ms each way, forever.
        var shimmer = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = -0.35,
            To = 0.35,
            Duration = TimeSpan.FromMilliseconds(2400),
            AutoReverse = true,
            RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(shimmer, FamilyCodeGradientTransform);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(shimmer, nameof(Microsoft.UI.Xaml.Media.TranslateTransform.X));
        var story = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        story.Children.Add(shimmer);
        story.Begin();
    }

    /// <summary>
    /// Shows the personal promo code, use count, friend-code entry and personal discount, depending
    /// on which of these the snapshot provides.
    /// </summary>
    private void ApplyPromoSection()
    {
        var hasCode = !string.IsNullOrWhiteSpace(_bootstrap.MyRefId);
        // A discount is shown only with a valid snapshot, a non-Child role and a DiscountFinal
        // above zero.
        var showDiscount = HasValidSubscriptionSnapshot &&
                           _bootstrap.Family?.Role != FamilyRole.Child &&
                           _bootstrap.DiscountFinal > 0;
        // The panel stays visible when there is either a code or a discount, so the discount card
        // can appear without a code.
        PromoPanel.Visibility = hasCode || showDiscount ? Visibility.Visible : Visibility.Collapsed;
        PersonalDiscountPromoCard.Visibility = showDiscount ? Visibility.Visible : Visibility.Collapsed;
        PersonalDiscountPromoValueTextBlock.Text = showDiscount ? $"{_bootstrap.DiscountFinal} %" : string.Empty;
        AutomationProperties.SetName(PersonalDiscountPromoCard,
            showDiscount ? $"Персональная скидка, {_bootstrap.DiscountFinal} процентов" : string.Empty);
        // Without a personal code, every code-related control is cleared and hidden, including the
        // feedback, while the discount card is left as set above.
        if (!hasCode)
        {
            PersonalPromoCodeTextBlock.Text = string.Empty;
            CopyPersonalPromoButton.Visibility = Visibility.Collapsed;
            FriendPromoPanel.Visibility = Visibility.Collapsed;
            PromoFeedbackTextBlock.Visibility = Visibility.Collapsed;
            return;
        }

        CopyPersonalPromoButton.Visibility = Visibility.Visible;
        PersonalPromoCodeTextBlock.Text = _bootstrap.MyRefId;

        // While a promo action is busy the button's content is left unchanged, so a temporary
        // label set elsewhere is not overwritten.
        if (!_promoBusy)
        {
            CopyPersonalPromoButton.Content = "Скопировать";
        }

        PromoUsesNumberTextBlock.Text = _bootstrap.RefUsesCount.ToString();
        PromoUsesWordTextBlock.Text = UsesWord(_bootstrap.RefUsesCount);
        // A friend's code can be entered only while none has been used yet.
        var canApplyFriendCode = _bootstrap.RefIdUsed is null;
        FriendPromoPanel.Visibility = canApplyFriendCode ? Visibility.Visible : Visibility.Collapsed;
        FriendPromoTextBox.IsEnabled = canApplyFriendCode && !_promoBusy;
        // Apply is enabled only when the normalized input is exactly four characters and nothing
        // is busy.
        ApplyPromoButton.IsEnabled = canApplyFriendCode && !_promoBusy &&
                                     NormalizePromo(FriendPromoTextBox.Text).Length == 4;
        PromoProgressRing.Visibility = _promoBusy ? Visibility.Visible : Visibility.Collapsed;
        // A stored success day count shows a confirmation with the number of added days; otherwise
        // the feedback text is not touched here.
        if (_promoSuccessDays is { } days)
        {
            PromoFeedbackTextBlock.Text = $"Промо-код применён! +{DaysPhrase(days)}";
            PromoFeedbackTextBlock.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 101, 217, 155));
            PromoFeedbackTextBlock.Visibility = Visibility.Visible;
        }
    }
}
