namespace SyvoTia.Windows.Bootstrap;

/// <summary>
/// Outcome of starting a payment: the page that confirms it, or a failure of any kind.
/// </summary>
internal abstract record PaymentResult
{
    private PaymentResult()
    {
    }

    internal sealed record ConfirmationUri(Uri Value) : PaymentResult;

    internal sealed record Failed : PaymentResult;
}

/// <summary>
/// Outcome of applying a friend's promo code. KnownFailure carries the backend's error code
/// (invalid_promo, self_referral, already_used, no_active_access); Failed is anything else.
/// </summary>
internal abstract record PromoSubmitResult
{
    private PromoSubmitResult()
    {
    }

    internal sealed record Applied(int DaysAdded) : PromoSubmitResult;

    internal sealed record KnownFailure(string Code) : PromoSubmitResult;

    internal sealed record Failed : PromoSubmitResult;
}

/// <summary>
/// Outcome of registering an e-mail. PromoResult is "applied", "invalid" or "self" when a promo
/// code was sent with it.
/// </summary>
internal abstract record EmailRegistrationResult
{
    private EmailRegistrationResult()
    {
    }

    internal sealed record TrialGranted(int TrialDays, string? PromoResult, int? PromoDaysAdded) : EmailRegistrationResult;

    internal sealed record KnownFailure(string Code) : EmailRegistrationResult;

    internal sealed record Failed : EmailRegistrationResult;
}
