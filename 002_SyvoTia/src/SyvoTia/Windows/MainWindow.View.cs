/*
 * Builds the whole window in code: every named element is created by a field initializer, and
 * InitializeComponent then lays those objects out, styles them and attaches their handlers, so the
 * handlers reach the same instances through the fields. The root is a single-cell Grid holding the
 * main screen, the settings page and three overlays. Later children of one cell draw above earlier
 * ones, and the settings page and overlays start collapsed, so making one of them visible covers
 * what lies beneath. Small static helpers set a few properties and return their argument, letting
 * layout nest as expressions and letting Visibility or Click chain onto a styled element. The
 * pulse storyboard is assembled last, from the same wave elements the main screen placed.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace SyvoTia.Windows;

/// <summary>
/// The window's view, built in code because the XAML compiler is not part of the build: every
/// element the code behind names, laid out as the main screen (subscription status, settings gear,
/// shield with its pulse waves, status line, slider, server carousel), the settings page and the
/// registration, family and expired-build overlays, with each handler wired to its element.
/// </summary>
public sealed partial class MainWindow
{
    // Main screen.
    private readonly Button SubscriptionStatusButton = new(), OpenSettingsButton = new(), StatusActionButton = new();
    /// <summary>
    /// Of these, only MoscowHintTextBlock gets text in this view, in BuildMainScreen; the others
    /// start empty.
    /// </summary>
    private readonly TextBlock SubscriptionStatusIcon = new(), SubscriptionStatusTextBlock = new(), StatusTextBlock = new(),
        ServerStatusTextBlock = new(), ShieldServerCityTextBlock = new(), MoscowHintTextBlock = new();
    /// <summary>
    /// Attached to the settings button's icon with its origin at the icon's centre, so changing
    /// Angle turns the glyph in place.
    /// </summary>
    private readonly RotateTransform SettingsGearRotateTransform = new();
    /// <summary>
    /// AccentStop is the offset-1 (bottom) stop of the inactive shield's vertical fill, so changing
    /// its Color recolours the lower end of that gradient. The ambient stops pair up into the two
    /// radial glows behind the shield, and the six flag stops fill FlagGradient. None of those get
    /// a colour here, and the flag stops also keep their default offsets.
    /// </summary>
    private readonly GradientStop AccentStop = new() { Color = ColorHelper.FromArgb(255, 102, 117, 255), Offset = 1 },
        AmbientInnerCore = new() { Offset = 0 }, AmbientInnerEdge = new() { Offset = 1 },
        AmbientOuterCore = new() { Offset = 0 }, AmbientOuterEdge = new() { Offset = 1 },
        FlagStopOne = new(), FlagStopTwo = new(), FlagStopThree = new(), FlagStopFour = new(), FlagStopFive = new(), FlagStopSix = new();
    private readonly LinearGradientBrush FlagGradient = new();
    /// <summary>
    /// Each of the three paths receives its own shield geometry from Shield. FlagPath sits between
    /// InactiveShield and ShieldRim in the shield grid, so the rim is drawn over whichever fill is
    /// showing.
    /// </summary>
    private readonly Path FlagPath = new(), InactiveShield = new(), ShieldRim = new();
    /// <summary>
    /// ShieldScale starts at 1.10, the breath animation's From value, so the shield has the same
    /// size when the storyboard is stopped as when it starts. The other transforms keep the default
    /// scale of 1 until animated.
    /// </summary>
    private readonly ScaleTransform ShieldScale = new() { ScaleX = 1.10, ScaleY = 1.10 },
        WaveOneScale = new(), WaveOneGlowScale = new(), WaveOneSoftScale = new(),
        WaveTwoScale = new(), WaveTwoGlowScale = new(), WaveTwoSoftScale = new(),
        WaveThreeScale = new(), WaveThreeGlowScale = new(), WaveThreeSoftScale = new(),
        UpdatePulseRingOneScale = new(), UpdatePulseRingTwoScale = new(), UpdatePulseRingThreeScale = new();
    /// <summary>
    /// Nine wave ellipses, three groups of glow, soft ring and sharp line, plus three update rings.
    /// Their sizes, stroke thickness and zero opacity are set while the view is built.
    /// </summary>
    private readonly Ellipse WaveOne = new(), WaveOneGlow = new(), WaveOneSoft = new(),
        WaveTwo = new(), WaveTwoGlow = new(), WaveTwoSoft = new(),
        WaveThree = new(), WaveThreeGlow = new(), WaveThreeSoft = new(),
        UpdatePulseRingOne = new(), UpdatePulseRingTwo = new(), UpdatePulseRingThree = new();
    /// <summary>
    /// Collects every animation that Animate creates, so one Begin or Stop on it drives all wave
    /// groups and the shield breath together.
    /// </summary>
    private readonly Storyboard PulseStoryboard = new();
    /// <summary>
    /// The thumb is the track's only child and moves through SliderThumbTransform rather than
    /// through its margin.
    /// </summary>
    private readonly Border SliderTrack = new(), SliderThumb = new();
    /// <summary>
    /// FamilyCodeGradientTransform is the RelativeTransform of the family code's shimmer brush, not
    /// a transform of any element.
    /// </summary>
    private readonly TranslateTransform SliderThumbTransform = new(), FamilyCodeGradientTransform = new();
    private readonly ScrollViewer ServerCarouselScrollViewer = new(), SettingsScrollViewer = new();
    /// <summary>
    /// ServerCardsPanel lays the carousel's cards left to right, while SettingsServerCardsPanel
    /// stacks the settings list vertically; both start empty here.
    /// </summary>
    private readonly StackPanel ServerCardsPanel = new() { Orientation = Orientation.Horizontal, Spacing = 8 },
        SettingsServerCardsPanel = new() { Spacing = 8 };

    // Settings page: subscription, renewal and family.
    private readonly Grid SettingsPanel = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// BuildSubscriptionSection adds SubscriptionPanel's children in one fixed array, and that
    /// array sets their top-to-bottom order.
    /// </summary>
    private readonly StackPanel SubscriptionPanel = new() { Spacing = 8 }, SubscriptionDaysPanel = new() { Orientation = Orientation.Horizontal, Spacing = 4 },
        FamilyDevicesCard = new() { Orientation = Orientation.Horizontal, Spacing = 4 }, FamilyChildCard = new() { Spacing = 6 };
    /// <summary>
    /// A one-cell Grid: its label, switch and progress ring overlap and are told apart only by
    /// their alignment.
    /// </summary>
    private readonly Grid SubscriptionFamilyTariffCard = new();
    /// <summary>
    /// The three renew buttons start collapsed through RenewalCard. Of the buttons declared here,
    /// only FamilyLeaveButton gets its label from its initializer.
    /// </summary>
    private readonly Button SubscriptionStatusCard = new(), SubscriptionUpdateButton = new(),
        SubscriptionRenew12Button = new(), SubscriptionRenew3Button = new(), SubscriptionRenew1Button = new(),
        FamilyCodeCard = new(), FamilyLeaveButton = new() { Content = "Отвязать устройство" };
    /// <summary>
    /// Shares a 42-pixel cell with SubscriptionStatusFallbackIcon; no Source is set on it here.
    /// </summary>
    private readonly Image SubscriptionShieldIcon = new();
    private readonly TextBlock SubscriptionSectionTitleTextBlock = new(), SubscriptionStatusFallbackIcon = new(), SubscriptionTitleTextBlock = new(),
        SubscriptionDescriptionTextBlock = new(), SubscriptionDaysNumberTextBlock = new(), SubscriptionDaysWordTextBlock = new(),
        SubscriptionFeedbackTextBlock = new(),
        SubscriptionRenew12AmountTextBlock = new(), SubscriptionRenew12ListAmountTextBlock = new(), SubscriptionRenew12PeriodDiscountTextBlock = new(),
        SubscriptionRenew3AmountTextBlock = new(), SubscriptionRenew3ListAmountTextBlock = new(), SubscriptionRenew3PeriodDiscountTextBlock = new(),
        SubscriptionRenew1AmountTextBlock = new(), SubscriptionRenew1ListAmountTextBlock = new(),
        FamilyCodeTextBlock = new(), FamilyDevicesNumberTextBlock = new(), FamilyDevicesMaximumTextBlock = new(),
        FamilyChildDescriptionTextBlock = new(), FamilyFeedbackTextBlock = new();
    private readonly ProgressRing SubscriptionRefreshProgress = new(), SubscriptionUpdateProgress = new(),
        FamilyTariffProgressRing = new(), FamilyChildProgressRing = new(), PromoProgressRing = new();
    /// <summary>
    /// AutoSwitchRegionToggle and ReconnectVpnToggle take their initial IsOn from
    /// _vpnRecoverySettings in BuildRoutingSection.
    /// </summary>
    private readonly ToggleSwitch FamilyTariffToggle = new(), AutoSwitchRegionToggle = new(), ReconnectVpnToggle = new();

    // Settings page: promo, routing, servers, landing QR, Telegram, support, technical information.
    private readonly StackPanel PromoPanel = new() { Spacing = 8 }, PersonalDiscountPromoCard = new() { Orientation = Orientation.Horizontal, Spacing = 6 },
        FriendPromoPanel = new() { Spacing = 6 }, LandingQrPanel = new() { Spacing = 8 }, TelegramChannelPanel = new() { Spacing = 6 },
        TechnicalInformationPanel = new() { Spacing = 8 };
    /// <summary>
    /// LocalModeText and FullModeText are the labels inside the two routing segments; they are the
    /// only blocks here with fixed text.
    /// </summary>
    private readonly TextBlock PersonalPromoCodeTextBlock = new(), PromoUsesNumberTextBlock = new(), PromoUsesWordTextBlock = new(),
        PersonalDiscountPromoValueTextBlock = new(), PromoFeedbackTextBlock = new(),
        LocalModeText = new() { Text = "Россия напрямую" }, FullModeText = new() { Text = "Всё через ВПН" }, RoutingModeDescriptionTextBlock = new(),
        ServerVisibilityFeedbackTextBlock = new(), LandingQrFeedbackTextBlock = new(), TelegramChannelFeedbackTextBlock = new(),
        TechnicalEmailTextBlock = new(), TechnicalDeviceIdTextBlock = new(), TechnicalInformationFeedbackTextBlock = new(),
        BuildInformationFooterTextBlock = new();
    /// <summary>
    /// CopyTechnicalEmailButton and CopyTechnicalDeviceIdButton get their content in
    /// BuildTechnicalSection, where the matching ContentControl below becomes the card's right-hand
    /// action label.
    /// </summary>
    private readonly Button CopyPersonalPromoButton = new(), ApplyPromoButton = new() { Content = "Применить" },
        LandingQrButton = new() { Content = "Открыть ссылку" }, TelegramChannelButton = new() { Content = "Наш Telegram-канал" },
        CopySupportEmailButton = new() { Content = "Скопировать" }, CopyTechnicalEmailButton = new(), CopyTechnicalDeviceIdButton = new();
    private readonly ContentControl CopyTechnicalEmailButtonAction = new() { Content = "Скопировать" },
        CopyTechnicalDeviceIdButtonAction = new() { Content = "Скопировать" };
    private readonly TextBox FriendPromoTextBox = new() { PlaceholderText = "Код друга" };
    /// <summary>
    /// TechnicalEmailDivider is one pixel high and sits between the email card and the device ID
    /// card.
    /// </summary>
    private readonly Border LocalModeSegment = new(), FullModeSegment = new(), TechnicalEmailDivider = new() { Height = 1 };
    /// <summary>
    /// Placed in a white frame with 8-pixel padding, so the frame measures 180 + 2×8 = 196 pixels
    /// square.
    /// </summary>
    private readonly Image LandingQrImage = new() { Width = 180, Height = 180 };

    // Overlays: registration, family dialog, expired build.
    private readonly Grid RegistrationPanel = new(), FamilyDialogPanel = new(), ExpiredBuildPanel = new();
    private readonly TextBlock RegistrationTitleTextBlock = new(), RegistrationDescriptionTextBlock = new(), RegistrationTrialTextBlock = new(),
        RegistrationSuccessTextBlock = new(), RegistrationEmailErrorTextBlock = new(), RegistrationPromoLabel = new() { Text = "Промо-код (если есть)" },
        RegistrationErrorTextBlock = new(), RegistrationProgressTextBlock = new(),
        FamilyDialogTitleTextBlock = new(), FamilyDialogDescriptionTextBlock = new(),
        FamilyCodeValidationTextBlock = new() { Text = "Код должен состоять из 8 латинских букв и цифр" };
    /// <summary>
    /// RegistrationTrialDaysRun follows a fixed label inside RegistrationTrialTextBlock. The other
    /// three runs make up RegistrationSuccessTextBlock in prefix, days, suffix order, and only the
    /// days run is bold and coloured.
    /// </summary>
    private readonly Run RegistrationTrialDaysRun = new(), RegistrationPromoPrefixRun = new(), RegistrationPromoDaysRun = new(), RegistrationPromoSuffixRun = new();
    private readonly TextBox RegistrationEmailTextBox = new() { PlaceholderText = "Email" }, RegistrationPromoTextBox = new() { PlaceholderText = "XXXX" },
        FamilyCodeTextBox = new() { PlaceholderText = "XXXX-XXXX" };
    /// <summary>
    /// FamilyDialogPrimaryButton gets no content in this view; only its white foreground and its
    /// click handler are set.
    /// </summary>
    private readonly Button RegistrationSubmitButton = new() { Content = "Продолжить" }, RegistrationRefreshButton = new() { Content = "Обновить статус" },
        RegistrationDoneButton = new() { Content = "Готово" }, FamilyDialogPrimaryButton = new(),
        ExpiredBuildUpdateButton = new() { Content = "Скачать новую версию" };
    /// <summary>
    /// FamilyRoleChoicePanel holds the two role buttons, and FamilyJoinPanel holds the code box
    /// with its validation text. Both sit in the family dialog card.
    /// </summary>
    private readonly StackPanel FamilyRoleChoicePanel = new() { Spacing = 8 }, FamilyJoinPanel = new() { Spacing = 6 };

    /// <summary>
    /// The three pulse-wave groups, each a wide glow, a soft ring and a sharp line: the stroke
    /// thickness and the peak opacity of each layer.
    /// </summary>
    private (Ellipse Wave, ScaleTransform Scale, double Thickness, double Peak)[][] PulseWaveGroups =>
    [
        [(WaveOneGlow, WaveOneGlowScale, 14, 0.22), (WaveOneSoft, WaveOneSoftScale, 6, 0.4), (WaveOne, WaveOneScale, 2, 0.85)],
        [(WaveTwoGlow, WaveTwoGlowScale, 14, 0.22), (WaveTwoSoft, WaveTwoSoftScale, 6, 0.4), (WaveTwo, WaveTwoScale, 2, 0.85)],
        [(WaveThreeGlow, WaveThreeGlowScale, 14, 0.22), (WaveThreeSoft, WaveThreeSoftScale, 6, 0.4), (WaveThree, WaveThreeScale, 2, 0.85)],
    ];

    /// <summary>
    /// Shared colours: Muted for secondary text, CardColor for cards, the slider track and dialogs,
    /// Danger for feedback, error and validation text.
    /// </summary>
    private static readonly Color Muted = ColorHelper.FromArgb(255, 181, 186, 214);
    private static readonly Color CardColor = ColorHelper.FromArgb(255, 27, 33, 64);
    private static readonly Color Danger = ColorHelper.FromArgb(255, 255, 139, 131);

    /// <summary>
    /// The order of the Add calls is the stacking order. The expired-build overlay is added last,
    /// so when visible it covers even the registration and family overlays. BuildPulseStoryboard
    /// only attaches animations; nothing in this method begins them.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { Background = Brush(ColorHelper.FromArgb(255, 11, 16, 32)) };
        root.Children.Add(BuildMainScreen());
        root.Children.Add(BuildSettingsPage());
        root.Children.Add(BuildRegistrationOverlay());
        root.Children.Add(BuildFamilyDialog());
        root.Children.Add(BuildExpiredBuildOverlay());
        Content = root;
        BuildPulseStoryboard();
    }

    private Grid BuildMainScreen()
    {
        var screen = new Grid { Padding = new Thickness(16), RowSpacing = 10 };
        // Five rows: top bar, shield area taking the remaining height, status, slider, carousel.
        // The Grid.SetRow indexes 1 to 4 used below must match this list.
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            screen.RowDefinitions.Add(new RowDefinition { Height = height });

        // Top bar: subscription status on the left, the spinning settings gear on the right.
        SubscriptionStatusIcon.FontSize = 16;
        SubscriptionStatusTextBlock.VerticalAlignment = VerticalAlignment.Center;
        // Row places the icon and the text side by side with 8-pixel spacing.
        SubscriptionStatusButton.Content = Row(SubscriptionStatusIcon, SubscriptionStatusTextBlock);
        // Hidden until code makes it visible.
        SubscriptionStatusButton.Visibility = Visibility.Collapsed;
        SubscriptionStatusButton.Click += SubscriptionStatus_Click;
        // The rotation sits on the icon, not on the button, so only the glyph turns while the
        // button's hit area stays where it is.
        OpenSettingsButton.Content = new FontIcon
        {
            Glyph = "\uE713",
            FontSize = 22,
            RenderTransform = SettingsGearRotateTransform,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        OpenSettingsButton.HorizontalAlignment = HorizontalAlignment.Right;
        OpenSettingsButton.Click += OpenSettings_Click;
        // Both buttons share the top bar's single cell. The settings button is pushed right by its
        // alignment, and the status button keeps the default left position.
        var topBar = new Grid();
        topBar.Children.Add(SubscriptionStatusButton);
        topBar.Children.Add(OpenSettingsButton);
        screen.Children.Add(topBar);

        // The shield: ambient glow, three groups of pulse waves and the shield itself.
        var shieldArea = new Grid { Width = 300, Height = 300, Background = Brush(Colors.Transparent), VerticalAlignment = VerticalAlignment.Center };
        // The outer 300-pixel glow and the inner 210-pixel glow are added before the waves, so
        // they draw behind them.
        shieldArea.Children.Add(new Ellipse { Width = 300, Height = 300, Fill = Radial(AmbientOuterCore, AmbientOuterEdge) });
        shieldArea.Children.Add(new Ellipse { Width = 210, Height = 210, Fill = Radial(AmbientInnerCore, AmbientInnerEdge) });
        // SelectMany flattens the groups in glow, soft, sharp order, so in each group the sharp
        // line is added last and drawn on top. All nine waves start at 170 pixels and invisible.
        foreach (var (wave, scale, thickness, _) in PulseWaveGroups.SelectMany(group => group))
        {
            wave.Width = wave.Height = 170;
            wave.StrokeThickness = thickness;
            // This zero is the base value a wave shows before its delayed animation begins, so the
            // second and third groups stay hidden until their start time.
            wave.Opacity = 0;
            wave.RenderTransform = scale;
            wave.RenderTransformOrigin = new Point(0.5, 0.5);
            shieldArea.Children.Add(wave);
        }
        foreach (var stop in new[] { FlagStopOne, FlagStopTwo, FlagStopThree, FlagStopFour, FlagStopFive, FlagStopSix })
            FlagGradient.GradientStops.Add(stop);
        // Runs from top (0,0) to bottom (0,1): a fixed colour at offset 0 blends into AccentStop
        // at offset 1.
        var innerFill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        innerFill.GradientStops.Add(new GradientStop { Color = ColorHelper.FromArgb(255, 30, 42, 90), Offset = 0 });
        innerFill.GradientStops.Add(AccentStop);
        // Shield sets the geometry and returns the same path, so Fill is set in the same
        // statement.
        Shield(InactiveShield).Fill = innerFill;
        Shield(FlagPath).Fill = FlagGradient;
        FlagPath.Visibility = Visibility.Collapsed;
        // The rim gets only a stroke thickness here and no fill, so the fill beneath it shows
        // through.
        Shield(ShieldRim).StrokeThickness = 3;
        // At ShieldScale 1.10, the 110×132 grid renders at about 121×145 (110×1.10, 132×1.10). At
        // the breath's 1.04 it shrinks to about 114×137, scaled about its centre.
        var shield = new Grid { Width = 110, Height = 132, RenderTransform = ShieldScale, RenderTransformOrigin = new Point(0.5, 0.5) };
        shield.Children.Add(InactiveShield);
        shield.Children.Add(FlagPath);
        shield.Children.Add(ShieldRim);
        shieldArea.Children.Add(shield);
        shieldArea.Tapped += Shield_Tapped;
        Grid.SetRow(shieldArea, 1);
        screen.Children.Add(shieldArea);

        // Server city, the Moscow hint (faded in and out by code) and the status line, which
        // doubles as the registration/renewal action when the account has no access.
        ShieldServerCityTextBlock.FontSize = 18;
        ShieldServerCityTextBlock.FontWeight = FontWeights.SemiBold;
        ShieldServerCityTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
        // Wrap returns the block, so the text is set on the styled element in one statement.
        Wrap(MoscowHintTextBlock, 13, Muted).Text = "Сервер для Москвы";
        MoscowHintTextBlock.TextAlignment = TextAlignment.Center;
        // With opacity 0 instead of Collapsed, the hint keeps its line in the layout while
        // invisible, so fading it does not shift the status line.
        MoscowHintTextBlock.Opacity = 0;
        StatusTextBlock.FontSize = 16;
        StatusTextBlock.TextAlignment = TextAlignment.Center;
        StatusTextBlock.TextWrapping = TextWrapping.Wrap;
        StatusActionButton.Content = StatusTextBlock;
        // The button has no chrome, so the status line still looks like centred text while taking
        // clicks.
        Chromeless(StatusActionButton).HorizontalAlignment = HorizontalAlignment.Center;
        StatusActionButton.Click += StatusAction_Click;
        // Stays collapsed until code shows it.
        Wrap(ServerStatusTextBlock, 13, Muted).Visibility = Visibility.Collapsed;
        // Top to bottom, 4 pixels apart: city, hint, status action, server status.
        var status = Stack(4, ShieldServerCityTextBlock, MoscowHintTextBlock, StatusActionButton, ServerStatusTextBlock);
        Grid.SetRow(status, 2);
        screen.Children.Add(status);

        // The on/off slider: the thumb travels SliderTravel pixels inside the track.
        SliderThumb.Width = SliderThumb.Height = 40;
        SliderThumb.CornerRadius = new CornerRadius(20);
        SliderThumb.Margin = new Thickness(2);
        SliderThumb.HorizontalAlignment = HorizontalAlignment.Left;
        SliderThumb.RenderTransform = SliderThumbTransform;
        SliderTrack.Width = 128;
        SliderTrack.Height = 48;
        SliderTrack.CornerRadius = new CornerRadius(24);
        SliderTrack.BorderThickness = new Thickness(2);
        SliderTrack.Background = Brush(CardColor);
        SliderTrack.HorizontalAlignment = HorizontalAlignment.Center;
        SliderTrack.Child = SliderThumb;
        // Only horizontal translation is reported to the manipulation handlers; a plain tap goes
        // to Slider_Tapped instead.
        SliderTrack.ManipulationMode = ManipulationModes.TranslateX;
        SliderTrack.Tapped += Slider_Tapped;
        SliderTrack.ManipulationStarted += Slider_ManipulationStarted;
        SliderTrack.ManipulationDelta += Slider_ManipulationDelta;
        SliderTrack.ManipulationCompleted += Slider_ManipulationCompleted;
        Grid.SetRow(SliderTrack, 3);
        screen.Children.Add(SliderTrack);

        // The server carousel: dragged with the pointer, scrolled by the wheel hook.
        ServerCarouselScrollViewer.Height = 96;
        ServerCarouselScrollViewer.HorizontalScrollMode = ScrollMode.Enabled;
        ServerCarouselScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        ServerCarouselScrollViewer.VerticalScrollMode = ScrollMode.Disabled;
        ServerCarouselScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        ServerCarouselScrollViewer.Content = ServerCardsPanel;
        // With handledEventsToo set to true, the four pointer handlers run even when the scroll
        // viewer or a card inside it has already marked the event handled. A plain += subscription
        // would miss those events.
        ServerCarouselScrollViewer.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(ServerCarousel_PointerPressed), true);
        ServerCarouselScrollViewer.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(ServerCarousel_PointerMoved), true);
        ServerCarouselScrollViewer.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(ServerCarousel_PointerReleased), true);
        ServerCarouselScrollViewer.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(ServerCarousel_PointerCanceled), true);
        Grid.SetRow(ServerCarouselScrollViewer, 4);
        screen.Children.Add(ServerCarouselScrollViewer);
        return screen;
    }

    private Grid BuildSettingsPage()
    {
        // Same background colour as the root, so the page fully hides the main screen behind it.
        SettingsPanel.Background = Brush(ColorHelper.FromArgb(255, 11, 16, 32));
        // The header row sizes to its content; the second row, at the default star height, gives
        // the scroller the rest.
        SettingsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SettingsPanel.RowDefinitions.Add(new RowDefinition());
        var close = Chromeless(new Button { Content = "✕", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Right });
        close.Click += CloseSettings_Click;
        // Title and close button share one cell; the close button sits on the right through its
        // alignment.
        var header = new Grid { Padding = new Thickness(20, 12, 12, 0) };
        header.Children.Add(Heading("Настройки", 22));
        header.Children.Add(close);
        SettingsPanel.Children.Add(header);

        // Sections in display order, 22 pixels apart, with the build information footer last.
        var page = Stack(22, BuildSubscriptionSection(), BuildPromoSection(), BuildRoutingSection(), BuildServerSection(),
            BuildLandingQrSection(), BuildSupportSection(), BuildTechnicalSection(), BuildInformationFooterTextBlock);
        page.Padding = new Thickness(20, 8, 20, 24);
        // Styling the footer after it is placed in the stack works because Stack holds the same
        // object.
        Wrap(BuildInformationFooterTextBlock, 12, Muted).HorizontalAlignment = HorizontalAlignment.Center;
        // The whole page scrolls as one, beneath the fixed header.
        SettingsScrollViewer.Content = page;
        Grid.SetRow(SettingsScrollViewer, 1);
        SettingsPanel.Children.Add(SettingsScrollViewer);
        return SettingsPanel;
    }

    private StackPanel BuildSubscriptionSection()
    {
        SubscriptionSectionTitleTextBlock.FontSize = 18;
        SubscriptionSectionTitleTextBlock.FontWeight = FontWeights.SemiBold;
        SubscriptionShieldIcon.Stretch = Stretch.Uniform;
        SubscriptionStatusFallbackIcon.FontSize = 24;
        SubscriptionStatusFallbackIcon.HorizontalAlignment = HorizontalAlignment.Center;
        SubscriptionStatusFallbackIcon.VerticalAlignment = VerticalAlignment.Center;
        // The shield image and the fallback glyph overlap in one 42×42 cell, and the glyph is
        // centred there.
        var icon = new Grid { Width = 42, Height = 42 };
        icon.Children.Add(SubscriptionShieldIcon);
        icon.Children.Add(SubscriptionStatusFallbackIcon);
        SubscriptionTitleTextBlock.FontSize = 16;
        SubscriptionTitleTextBlock.FontWeight = FontWeights.SemiBold;
        SubscriptionDaysNumberTextBlock.FontWeight = FontWeights.Bold;
        SubscriptionDaysPanel.Children.Add(new TextBlock { Text = "Осталось:", Foreground = Brush(Muted) });
        SubscriptionDaysPanel.Children.Add(SubscriptionDaysNumberTextBlock);
        SubscriptionDaysPanel.Children.Add(SubscriptionDaysWordTextBlock);
        SubscriptionRefreshProgress.Width = SubscriptionRefreshProgress.Height = 20;
        // Columns: the icon is fixed at the left, title and days stretch, and the refresh ring is
        // fixed at the right.
        SubscriptionStatusCard.Content = Columns(icon, Stack(2, SubscriptionTitleTextBlock, SubscriptionDaysPanel), SubscriptionRefreshProgress);
        // StyleAsCard returns the button it styled, so the click handler is attached in the same
        // expression.
        StyleAsCard(SubscriptionStatusCard).Click += SubscriptionActionButton_Click;

        // The description doubles as the way to registration ("Укажите email…").
        var description = Chromeless(new Button { Content = Wrap(SubscriptionDescriptionTextBlock, 13, Muted) });
        description.Click += OpenRegistration_Click;
        Wrap(SubscriptionFeedbackTextBlock, 13, Danger).Visibility = Visibility.Collapsed;

        // Update card with the three pulse rings behind its download icon.
        var pulse = new Grid { Width = 32, Height = 32 };
        foreach (var (ring, scale) in new[] { (UpdatePulseRingOne, UpdatePulseRingOneScale), (UpdatePulseRingTwo, UpdatePulseRingTwoScale), (UpdatePulseRingThree, UpdatePulseRingThreeScale) })
        {
            ring.Width = ring.Height = 32;
            ring.Stroke = Brush(ColorHelper.FromArgb(255, 101, 217, 155));
            ring.StrokeThickness = 2;
            ring.Opacity = 0;
            ring.RenderTransform = scale;
            ring.RenderTransformOrigin = new Point(0.5, 0.5);
            pulse.Children.Add(ring);
        }
        pulse.Children.Add(new FontIcon { Glyph = "\uE896", FontSize = 16 });
        SubscriptionUpdateProgress.Width = SubscriptionUpdateProgress.Height = 20;
        SubscriptionUpdateButton.Content = Row(pulse, new TextBlock { Text = "Доступна новая версия", VerticalAlignment = VerticalAlignment.Center }, SubscriptionUpdateProgress);
        // The update card stays collapsed until code shows it.
        StyleAsCard(SubscriptionUpdateButton).Visibility = Visibility.Collapsed;
        SubscriptionUpdateButton.Click += UpdateButton_Click;

        // Each call lays out one renewal card and returns it, so its Click handler attaches
        // inline. The one-month card passes null and so has no discount line under its period.
        RenewalCard(SubscriptionRenew12Button, "12 месяцев", SubscriptionRenew12AmountTextBlock, SubscriptionRenew12ListAmountTextBlock, SubscriptionRenew12PeriodDiscountTextBlock).Click += SubscriptionRenew12_Click;
        RenewalCard(SubscriptionRenew3Button, "3 месяца", SubscriptionRenew3AmountTextBlock, SubscriptionRenew3ListAmountTextBlock, SubscriptionRenew3PeriodDiscountTextBlock).Click += SubscriptionRenew3_Click;
        RenewalCard(SubscriptionRenew1Button, "1 месяц", SubscriptionRenew1AmountTextBlock, SubscriptionRenew1ListAmountTextBlock, null).Click += SubscriptionRenew1_Click;

        // Family plan: the tariff switch, the root's code and devices, the child's card.
        FamilyTariffToggle.OnContent = FamilyTariffToggle.OffContent = string.Empty;
        FamilyTariffToggle.HorizontalAlignment = HorizontalAlignment.Right;
        FamilyTariffToggle.MinWidth = 0;
        FamilyTariffToggle.Toggled += FamilyTariffToggle_Toggled;
        // The ring occupies the same right-hand spot as the toggle in the card's single cell.
        FamilyTariffProgressRing.Width = FamilyTariffProgressRing.Height = 20;
        FamilyTariffProgressRing.HorizontalAlignment = HorizontalAlignment.Right;
        SubscriptionFamilyTariffCard.Children.Add(new TextBlock { Text = "Семейный тариф", VerticalAlignment = VerticalAlignment.Center });
        SubscriptionFamilyTariffCard.Children.Add(FamilyTariffToggle);
        SubscriptionFamilyTariffCard.Children.Add(FamilyTariffProgressRing);

        // The code shimmers: FamilyCodeCard_Loaded slides this gradient across the text.
        var shimmer = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0), RelativeTransform = FamilyCodeGradientTransform };
        foreach (var (color, offset) in new[] { (Colors.White, 0.3), (ColorHelper.FromArgb(255, 145, 188, 255), 0.5), (Colors.White, 0.7) })
            shimmer.GradientStops.Add(new GradientStop { Color = color, Offset = offset });
        FamilyCodeTextBlock.FontSize = 22;
        FamilyCodeTextBlock.FontWeight = FontWeights.Bold;
        FamilyCodeTextBlock.Foreground = shimmer;
        // A small caption above the code itself.
        FamilyCodeCard.Content = Stack(2, Wrap(new TextBlock { Text = "Код семьи — нажмите, чтобы скопировать" }, 12, Muted), FamilyCodeTextBlock);
        StyleAsCard(FamilyCodeCard).Click += FamilyCodeCard_Click;
        FamilyCodeCard.Loaded += FamilyCodeCard_Loaded;
        FamilyDevicesNumberTextBlock.FontWeight = FontWeights.Bold;
        FamilyDevicesCard.Children.Add(new TextBlock { Text = "Устройств в семье:", Foreground = Brush(Muted) });
        FamilyDevicesCard.Children.Add(FamilyDevicesNumberTextBlock);
        FamilyDevicesCard.Children.Add(FamilyDevicesMaximumTextBlock);
        FamilyLeaveButton.Click += FamilyLeave_Click;
        FamilyChildProgressRing.Width = FamilyChildProgressRing.Height = 20;
        FamilyChildProgressRing.HorizontalAlignment = HorizontalAlignment.Left;
        // The leave button and its ring share one cell; both align left, so the ring sits over the
        // button's left end.
        var leave = new Grid();
        leave.Children.Add(FamilyLeaveButton);
        leave.Children.Add(FamilyChildProgressRing);
        FamilyChildCard.Children.Add(Heading("Семейный тариф", 15));
        FamilyChildCard.Children.Add(Wrap(FamilyChildDescriptionTextBlock, 13, Muted));
        FamilyChildCard.Children.Add(leave);
        Wrap(FamilyFeedbackTextBlock, 13, Danger);

        // This array is the section's top-to-bottom order.
        foreach (var child in new UIElement[]
        {
            SubscriptionSectionTitleTextBlock, SubscriptionStatusCard, description, SubscriptionFeedbackTextBlock, SubscriptionUpdateButton,
            SubscriptionRenew12Button, SubscriptionRenew3Button, SubscriptionRenew1Button,
            SubscriptionFamilyTariffCard, FamilyCodeCard, FamilyDevicesCard, FamilyChildCard, FamilyFeedbackTextBlock,
        })
            SubscriptionPanel.Children.Add(child);
        return SubscriptionPanel;
    }

    private StackPanel BuildPromoSection()
    {
        PersonalPromoCodeTextBlock.FontSize = 20;
        PersonalPromoCodeTextBlock.FontWeight = FontWeights.Bold;
        PersonalPromoCodeTextBlock.VerticalAlignment = VerticalAlignment.Center;
        CopyPersonalPromoButton.Content = "Скопировать";
        CopyPersonalPromoButton.HorizontalAlignment = HorizontalAlignment.Right;
        CopyPersonalPromoButton.Click += CopyPersonalPromo_Click;
        // Code text and copy button share one cell; the button is pushed right by its alignment.
        var code = new Grid();
        code.Children.Add(PersonalPromoCodeTextBlock);
        code.Children.Add(CopyPersonalPromoButton);
        PersonalDiscountPromoValueTextBlock.FontWeight = FontWeights.Bold;
        PersonalDiscountPromoCard.Children.Add(new TextBlock { Text = "Персональная скидка:", Foreground = Brush(Muted) });
        PersonalDiscountPromoCard.Children.Add(PersonalDiscountPromoValueTextBlock);
        FriendPromoTextBox.TextChanged += FriendPromoTextBox_TextChanged;
        FriendPromoTextBox.KeyDown += FriendPromoKeyDown;
        ApplyPromoButton.Click += ApplyFriendPromo_Click;
        PromoProgressRing.Width = PromoProgressRing.Height = 20;
        FriendPromoPanel.Children.Add(Wrap(new TextBlock { Text = "Промо-код друга" }, 13, Muted));
        FriendPromoTextBox.Width = 170;
        // The code box is 170 pixels wide, with the apply button and its ring after it in one row.
        FriendPromoPanel.Children.Add(Row(FriendPromoTextBox, ApplyPromoButton, PromoProgressRing));
        Wrap(PromoFeedbackTextBlock, 13, Danger).Visibility = Visibility.Collapsed;
        // This array is the promo section's top-to-bottom order.
        foreach (var child in new UIElement[]
        {
            Heading("Промо-код", 18), Wrap(new TextBlock { Text = "Поделитесь своим кодом — друг получит бонусные дни" }, 13, Muted), code,
            Row(new TextBlock { Text = "Использован", Foreground = Brush(Muted) }, PromoUsesNumberTextBlock, PromoUsesWordTextBlock),
            PersonalDiscountPromoCard, FriendPromoPanel, PromoFeedbackTextBlock,
        })
            PromoPanel.Children.Add(child);
        return PromoPanel;
    }

    private StackPanel BuildRoutingSection()
    {
        // Two equal star columns, 6 pixels apart, one per routing mode.
        var modes = new Grid { ColumnSpacing = 6 };
        modes.ColumnDefinitions.Add(new ColumnDefinition());
        modes.ColumnDefinitions.Add(new ColumnDefinition());
        // One tuple per mode: segment border, label, grid column and click handler. The loop
        // builds both segments the same way.
        foreach (var (segment, text, column, click) in new (Border, TextBlock, int, RoutedEventHandler)[]
        {
            (LocalModeSegment, LocalModeText, 0, LocalMode_Click), (FullModeSegment, FullModeText, 1, FullMode_Click),
        })
        {
            text.HorizontalAlignment = HorizontalAlignment.Center;
            segment.CornerRadius = new CornerRadius(10);
            segment.Padding = new Thickness(8);
            segment.Child = text;
            // Stretch alignment of both button and content makes the segment border fill its half,
            // so the whole half takes the click.
            var button = Chromeless(new Button { Content = segment, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch });
            button.Click += click;
            Grid.SetColumn(button, column);
            modes.Children.Add(button);
        }
        AutoSwitchRegionToggle.Header = "Переключать регион, если сервер недоступен";
        // IsOn is set before Toggled is subscribed, so this first value raises no handler.
        // _vpnRecoverySettings must already hold its values when InitializeComponent runs, because
        // IsOn is read only here.
        AutoSwitchRegionToggle.IsOn = _vpnRecoverySettings.AutoSwitchRegion;
        AutoSwitchRegionToggle.Toggled += AutoSwitchRegionToggle_Toggled;
        ReconnectVpnToggle.Header = "Переподключать ВПН при обрыве";
        ReconnectVpnToggle.IsOn = _vpnRecoverySettings.ReconnectVpn;
        ReconnectVpnToggle.Toggled += ReconnectVpnToggle_Toggled;
        // StyleAsCard takes its Border branch here, giving the segment grid the card colour and
        // 4-pixel padding.
        return Stack(8, Heading("Режим работы", 18), StyleAsCard(new Border { Child = modes }), Wrap(RoutingModeDescriptionTextBlock, 13, Muted),
            AutoSwitchRegionToggle, ReconnectVpnToggle);
    }

    private StackPanel BuildServerSection()
    {
        // Hidden until a server visibility change needs to report something.
        Wrap(ServerVisibilityFeedbackTextBlock, 13, Danger).Visibility = Visibility.Collapsed;
        return Stack(8, Heading("Серверы", 18), Wrap(new TextBlock { Text = "Нажмите на сервер, чтобы скрыть или показать его" }, 13, Muted),
            SettingsServerCardsPanel, ServerVisibilityFeedbackTextBlock);
    }

    private StackPanel BuildLandingQrSection()
    {
        LandingQrButton.Click += LandingQrOpenButton_Click;
        Wrap(LandingQrFeedbackTextBlock, 13, Danger).Visibility = Visibility.Collapsed;
        LandingQrPanel.Children.Add(Heading("ВПН на телефоне", 18));
        LandingQrPanel.Children.Add(Wrap(new TextBlock { Text = "Наведите камеру телефона на код" }, 13, Muted));
        // The white frame left-aligns the QR image and pads it by 8 pixels on each side.
        LandingQrPanel.Children.Add(new Border { Background = Brush(Colors.White), Padding = new Thickness(8), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left, Child = LandingQrImage });
        LandingQrPanel.Children.Add(LandingQrButton);
        LandingQrPanel.Children.Add(LandingQrFeedbackTextBlock);

        // The channel opens on a press of the button (PointerPressed, which a Button marks handled).
        TelegramChannelButton.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(TelegramChannelLaunch_OnPointerPressed), true);
        Wrap(TelegramChannelFeedbackTextBlock, 13, Danger).Visibility = Visibility.Collapsed;
        TelegramChannelPanel.Children.Add(TelegramChannelButton);
        TelegramChannelPanel.Children.Add(TelegramChannelFeedbackTextBlock);
        return Stack(22, LandingQrPanel, TelegramChannelPanel);
    }

    private StackPanel BuildSupportSection()
    {
        // The copy button sits on the same cell as its label, pushed to the right edge.
        CopySupportEmailButton.Foreground = Brush(ColorHelper.FromArgb(0xFF, 0x91, 0xBC, 0xFF));
        CopySupportEmailButton.HorizontalAlignment = HorizontalAlignment.Right;
        CopySupportEmailButton.Click += CopySupportEmail_Click;
        var copy = new Grid();
        copy.Children.Add(new TextBlock { Text = "Email поддержки", VerticalAlignment = VerticalAlignment.Center });
        copy.Children.Add(CopySupportEmailButton);
        // These two buttons are locals; nothing else refers to them after their handlers are
        // attached.
        var mail = new Button { Content = "Написать на почту" };
        mail.Click += SupportEmailButton_Click;
        var telegram = new Button { Content = "Написать в Telegram" };
        telegram.Click += ContactSupport_Click;
        return Stack(8, Heading("Поддержка", 18), copy, Row(mail, telegram));
    }

    private StackPanel BuildTechnicalSection()
    {
        // One tuple per card: the button, its caption, the value block, the action label and the
        // click handler. The loop builds both cards the same way.
        foreach (var (button, label, value, action, click) in new (Button, string, TextBlock, ContentControl, RoutedEventHandler)[]
        {
            (CopyTechnicalEmailButton, "Email", TechnicalEmailTextBlock, CopyTechnicalEmailButtonAction, CopyTechnicalEmail_Click),
            (CopyTechnicalDeviceIdButton, "Device ID", TechnicalDeviceIdTextBlock, CopyTechnicalDeviceIdButtonAction, CopyTechnicalDeviceId_Click),
        })
        {
            // Set on the ContentControl, so the string content inherits this colour.
            action.Foreground = Brush(ColorHelper.FromArgb(0xFF, 0xC9, 0xD8, 0xFF));
            action.VerticalAlignment = VerticalAlignment.Center;
            // An empty Border in the stretching middle column pushes the action label to the
            // card's right edge.
            button.Content = Columns(Stack(2, Wrap(new TextBlock { Text = label }, 12, Muted), value), new Border(), action);
            StyleAsCard(button).Click += click;
        }
        // Alpha 0x33 is 51 of 255, about 20 percent white, so the divider is a faint line.
        TechnicalEmailDivider.Background = Brush(ColorHelper.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
        Wrap(TechnicalInformationFeedbackTextBlock, 13, Danger).Visibility = Visibility.Collapsed;
        // Order: heading, email card, divider, device ID card, feedback.
        TechnicalInformationPanel.Children.Add(Heading("Техническая информация", 18));
        TechnicalInformationPanel.Children.Add(CopyTechnicalEmailButton);
        TechnicalInformationPanel.Children.Add(TechnicalEmailDivider);
        TechnicalInformationPanel.Children.Add(CopyTechnicalDeviceIdButton);
        TechnicalInformationPanel.Children.Add(TechnicalInformationFeedbackTextBlock);
        return TechnicalInformationPanel;
    }

    private Grid BuildRegistrationOverlay()
    {
        var close = Chromeless(new Button { Content = "✕", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Right });
        close.Click += CloseRegistration_Click;
        var header = new Grid();
        // The title block is styled by the TextBlock overload of Heading; its text is not set
        // here.
        header.Children.Add(Heading(RegistrationTitleTextBlock, 20));
        header.Children.Add(close);
        // The fixed label run comes first, so the days run always follows it.
        RegistrationTrialTextBlock.Inlines.Add(new Run { Text = "Пробный период: " });
        RegistrationTrialDaysRun.FontWeight = FontWeights.Bold;
        RegistrationTrialTextBlock.Inlines.Add(RegistrationTrialDaysRun);
        RegistrationPromoDaysRun.FontWeight = FontWeights.Bold;
        RegistrationPromoDaysRun.Foreground = Brush(ColorHelper.FromArgb(255, 101, 217, 155));
        foreach (var run in new[] { RegistrationPromoPrefixRun, RegistrationPromoDaysRun, RegistrationPromoSuffixRun })
            RegistrationSuccessTextBlock.Inlines.Add(run);
        // Both text boxes share one key handler.
        RegistrationEmailTextBox.KeyDown += RegistrationKeyDown;
        RegistrationPromoTextBox.KeyDown += RegistrationKeyDown;
        RegistrationSubmitButton.Click += SubmitRegistration_Click;
        RegistrationRefreshButton.Click += RefreshRegistration_Click;
        // Done reuses the close handler.
        RegistrationDoneButton.Click += CloseRegistration_Click;
        // The trial, success and progress lines all start collapsed.
        foreach (var block in new[] { RegistrationTrialTextBlock, RegistrationSuccessTextBlock, RegistrationProgressTextBlock })
            Wrap(block, 14, Colors.White).Visibility = Visibility.Collapsed;
        foreach (var error in new[] { RegistrationEmailErrorTextBlock, RegistrationErrorTextBlock })
            Wrap(error, 13, Danger).Visibility = Visibility.Collapsed;
        // Only the submit button is visible when the overlay first opens.
        RegistrationRefreshButton.Visibility = RegistrationDoneButton.Visibility = Visibility.Collapsed;
        // Dialog wraps the stack in a centred card at most 380 pixels wide.
        var card = Dialog(Stack(8, header, Wrap(RegistrationDescriptionTextBlock, 13, Muted), RegistrationTrialTextBlock, RegistrationSuccessTextBlock,
            RegistrationEmailTextBox, RegistrationEmailErrorTextBlock, Wrap(RegistrationPromoLabel, 13, Muted), RegistrationPromoTextBox,
            RegistrationErrorTextBlock, RegistrationProgressTextBlock,
            Row(RegistrationSubmitButton, RegistrationRefreshButton, RegistrationDoneButton)));
        // Tapped bubbles from the card to RegistrationPanel, so a tap on the card also reaches the
        // overlay handler unless the card's handler marks it handled.
        card.Tapped += RegistrationCard_Tapped;
        RegistrationPanel.Tapped += RegistrationOverlay_Tapped;
        return Overlay(RegistrationPanel, card);
    }

    private Grid BuildFamilyDialog()
    {
        // Both role buttons stretch to the card's width.
        var primary = new Button { Content = "Основное устройство — создать семью", HorizontalAlignment = HorizontalAlignment.Stretch };
        primary.Click += FamilyPrimaryRole_Click;
        var child = new Button { Content = "Подключить к семье по коду", HorizontalAlignment = HorizontalAlignment.Stretch };
        child.Click += FamilyChildRole_Click;
        FamilyRoleChoicePanel.Children.Add(primary);
        FamilyRoleChoicePanel.Children.Add(child);
        // The code box has its own text and key handlers, separate from the registration ones.
        FamilyCodeTextBox.TextChanged += FamilyCodeTextBox_TextChanged;
        FamilyCodeTextBox.KeyDown += FamilyCodeTextBox_KeyDown;
        Wrap(FamilyCodeValidationTextBlock, 13, Danger).Visibility = Visibility.Collapsed;
        FamilyJoinPanel.Children.Add(FamilyCodeTextBox);
        FamilyJoinPanel.Children.Add(FamilyCodeValidationTextBlock);
        FamilyDialogPrimaryButton.Foreground = Brush(Colors.White);
        FamilyDialogPrimaryButton.Click += FamilyDialogPrimary_Click;
        // Order: title, description, role choice, join panel, primary button.
        var card = Dialog(Stack(10, Heading(FamilyDialogTitleTextBlock, 24), Wrap(FamilyDialogDescriptionTextBlock, 14, Muted),
            FamilyRoleChoicePanel, FamilyJoinPanel, FamilyDialogPrimaryButton));
        // Same bubbling as the registration overlay: a tap on the card travels up to
        // FamilyDialogPanel too.
        card.Tapped += FamilyDialogCard_Tapped;
        FamilyDialogPanel.Tapped += FamilyDialogOverlay_Tapped;
        return Overlay(FamilyDialogPanel, card);
    }

    private Grid BuildExpiredBuildOverlay()
    {
        // This overlay gets no close button and no tap handlers, so nothing in this view dismisses
        // it.
        ExpiredBuildUpdateButton.Click += ExpiredBuildUpdateButton_Click;
        return Overlay(ExpiredBuildPanel, Dialog(Stack(10, Heading("Эта версия устарела", 20),
            Wrap(new TextBlock { Text = "Скачайте и установите новую версию, чтобы продолжить пользоваться ВПН." }, 14, Muted),
            ExpiredBuildUpdateButton)));
    }

    /// <summary>
    /// Each wave group swells from the shield and fades, the three groups a third of a cycle apart;
    /// the shield breathes meanwhile. ApplyStatus resets the waves and begins this storyboard while
    /// connected or busy, and stops it otherwise.
    /// </summary>
    private void BuildPulseStoryboard()
    {
        // One full swell of a wave group lasts 2700 ms.
        var cycle = TimeSpan.FromMilliseconds(2700);
        var groups = PulseWaveGroups;
        for (var group = 0; group < groups.Length; group++)
        {
            // Start offsets: with three groups, group 0 begins at 0 ms, group 1 at 2700×1/3 = 900
            // ms and group 2 at 1800 ms. Each repeats every 2700 ms from there, so the gaps
            // between groups persist.
            var begin = TimeSpan.FromTicks(cycle.Ticks * group / groups.Length);
            foreach (var (wave, scale, _, peak) in groups[group])
            {
                // Without auto-reverse, each cycle snaps back to the start. Opacity has reached 0
                // by then, so the jump back to the small, bright state is not seen.
                Animate(wave, nameof(UIElement.Opacity), peak, 0, begin, cycle, autoReverse: false);
                // From the 170-pixel base, width grows from 170×0.84 ≈ 143 to 170×1.7 = 289 pixels
                // and height from 170×0.94 ≈ 160 to 170×1.8 = 306 pixels. The wave therefore
                // stretches slightly taller than wide.
                Animate(scale, nameof(ScaleTransform.ScaleX), 0.84, 1.7, begin, cycle, autoReverse: false);
                Animate(scale, nameof(ScaleTransform.ScaleY), 0.94, 1.8, begin, cycle, autoReverse: false);
            }
        }
        // Half a cycle, 1350 ms. With auto-reverse, one shrink-and-grow takes 2700 ms, matching
        // the wave cycle.
        var breath = TimeSpan.FromTicks(cycle.Ticks / 2);
        Animate(ShieldScale, nameof(ScaleTransform.ScaleX), 1.10, 1.04, TimeSpan.Zero, breath, autoReverse: true);
        Animate(ShieldScale, nameof(ScaleTransform.ScaleY), 1.10, 1.04, TimeSpan.Zero, breath, autoReverse: true);
    }

    private void Animate(DependencyObject target, string property, double from, double to, TimeSpan begin, TimeSpan duration, bool autoReverse)
    {
        // RepeatBehavior.Forever keeps each animation running until the storyboard is stopped.
        // BeginTime delays only the first run.
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            BeginTime = begin,
            Duration = duration,
            AutoReverse = autoReverse,
            RepeatBehavior = RepeatBehavior.Forever
        };
        // Targets by object reference, so no element names are needed. The property path is the
        // bare property name, for example "Opacity" or "ScaleX".
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        PulseStoryboard.Children.Add(animation);
    }

    /// <summary>
    /// Creates a new brush on every call, so no two elements share a brush instance.
    /// </summary>
    private static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>
    /// Default centre and radius; core goes in first and edge second, each keeping the offset set
    /// on the field.
    /// </summary>
    private static RadialGradientBrush Radial(GradientStop core, GradientStop edge)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(core);
        brush.GradientStops.Add(edge);
        return brush;
    }

    /// <summary>
    /// A shield outline; every path gets its own geometry, which elements cannot share.
    /// </summary>
    private static Path Shield(Path path)
    {
        // Trace: start at top centre (50,0), straight to the right shoulder (96,16), curve down to
        // the point (50,120), curve up to the left shoulder (4,16). IsClosed adds the final edge
        // back to (50,0).
        var figure = new PathFigure { StartPoint = new Point(50, 0), IsClosed = true };
        figure.Segments.Add(new LineSegment { Point = new Point(96, 16) });
        figure.Segments.Add(new BezierSegment { Point1 = new Point(96, 70), Point2 = new Point(80, 100), Point3 = new Point(50, 120) });
        figure.Segments.Add(new BezierSegment { Point1 = new Point(20, 100), Point2 = new Point(4, 70), Point3 = new Point(4, 16) });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        path.Data = geometry;
        // Stretch.Fill scales the geometry's bounds, x 4 to 96 and y 0 to 120 (92×120), to the
        // path's size. In the 110×132 shield grid that is about 1.20 across and 1.10 down.
        path.Stretch = Stretch.Fill;
        return path;
    }

    private static TextBlock Heading(string text, double size) => Heading(new TextBlock { Text = text }, size);

    /// <summary>
    /// Sets size, semibold weight and wrapping, and returns the block for inline use.
    /// </summary>
    private static TextBlock Heading(TextBlock block, double size)
    {
        block.FontSize = size;
        block.FontWeight = FontWeights.SemiBold;
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Returns the block so a caller can chain Visibility or Text, or pass it straight into a
    /// panel.
    /// </summary>
    private static TextBlock Wrap(TextBlock block, double size, Color color)
    {
        block.FontSize = size;
        block.Foreground = Brush(color);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    private static StackPanel Stack(double spacing, params UIElement[] children)
    {
        // Children are added in argument order, which is their top-to-bottom order.
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        // A horizontal Stack with 8-pixel spacing.
        var panel = Stack(8, children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }

    /// <summary>
    /// Three columns: fixed, stretching, fixed.
    /// </summary>
    private static Grid Columns(FrameworkElement left, FrameworkElement middle, FrameworkElement right)
    {
        // Left and right size to their content, and the middle star column takes whatever width
        // remains. Left stays in column 0 by default.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(middle, 1);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(middle);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// A button without chrome, for text and segments that act as buttons.
    /// </summary>
    private static Button Chromeless(Button button)
    {
        // The empty state name yields the base key "ButtonBackground". Overriding these keys in
        // the button's own resources keeps the default template from painting a background or
        // border in the hover, pressed and disabled states as well.
        foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" })
        {
            button.Resources["ButtonBackground" + state] = Brush(Colors.Transparent);
            button.Resources["ButtonBorderBrush" + state] = Brush(Colors.Transparent);
        }
        // Zero border and padding let the content fill the button exactly.
        button.Background = Brush(Colors.Transparent);
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(0);
        return button;
    }

    private static T StyleAsCard<T>(T control) where T : FrameworkElement
    {
        // Every element stretches across its parent, whatever its type.
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        // A Border is not a Control, so borders fall to the second branch with smaller padding.
        // Any other element gets only the stretch.
        if (control is Control card)
        {
            card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            card.Background = Brush(CardColor);
            card.CornerRadius = new CornerRadius(14);
            card.Padding = new Thickness(14, 10, 14, 10);
        }
        else if (control is Border border)
        {
            border.Background = Brush(CardColor);
            border.CornerRadius = new CornerRadius(14);
            border.Padding = new Thickness(4);
        }
        return control;
    }

    private Button RenewalCard(Button button, string period, TextBlock amount, TextBlock listAmount, TextBlock? periodDiscount)
    {
        // The current amount is bold, and the list amount beside it is muted and struck through.
        amount.FontWeight = FontWeights.Bold;
        listAmount.Foreground = Brush(Muted);
        // The global:: prefix is needed because, inside namespace SyvoTia.Windows, a bare Windows
        // would resolve to SyvoTia.Windows.
        listAmount.TextDecorations = global::Windows.UI.Text.TextDecorations.Strikethrough;
        var prices = Row(amount, listAmount);
        var left = Stack(2, new TextBlock { Text = period, FontWeight = FontWeights.SemiBold });
        // Only cards given a discount block show a third line under the period; for the one-month
        // card this is null.
        if (periodDiscount is not null)
        {
            periodDiscount.FontSize = 12;
            periodDiscount.Foreground = Brush(ColorHelper.FromArgb(255, 101, 217, 155));
            left.Children.Add(periodDiscount);
        }
        // Columns with an empty Border in the middle: the period at the left, the prices pushed to
        // the right edge.
        button.Content = Columns(left, new Border(), prices);
        // Each renewal card starts collapsed.
        button.Visibility = Visibility.Collapsed;
        return StyleAsCard(button);
    }

    /// <summary>
    /// Centred with a 20-pixel margin, so on a narrow window the card keeps at least 20 pixels from
    /// each edge, and it never grows wider than 380 pixels.
    /// </summary>
    private static Border Dialog(UIElement content) => new()
    {
        Background = Brush(CardColor),
        CornerRadius = new CornerRadius(20),
        Padding = new Thickness(24),
        Margin = new Thickness(20),
        MaxWidth = 380,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Child = content
    };

    private static Grid Overlay(Grid overlay, Border card)
    {
        // Alpha 0xB3 is 179 of 255, about 70 percent black, which dims whatever lies beneath. The
        // overlay starts collapsed.
        overlay.Background = Brush(ColorHelper.FromArgb(0xB3, 0, 0, 0));
        overlay.Visibility = Visibility.Collapsed;
        overlay.Children.Add(card);
        return overlay;
    }
}
