namespace SyvoTia.Windows.Bootstrap;

/// <summary>
/// Registers the device's e-mail, optionally with a promo code; the backend may grant a trial.
/// </summary>
internal sealed class EmailRegistrationClient(BackendClient backend)
{
    internal async Task<EmailRegistrationResult> RegisterAsync(string email, string? promo, CancellationToken cancellationToken)
    {
        var response = await backend.PostAsync(BackendClient.EmailPath,
            new BackendClient.BackendRequest { Email = email, Promo = promo }, cancellationToken);
        // A success status whose body Read cannot turn into a reply is not a grant; it goes on to
        // the error-code check.
        if (response.IsSuccessfulHttpResponse && BackendClient.Read<BackendClient.RegistrationReply>(response) is { } granted)
            return new EmailRegistrationResult.TrialGranted(granted.TrialDays, granted.PromoResult, granted.PromoDaysAdded);
        return BackendClient.ErrorCode(response) is { } error
            ? new EmailRegistrationResult.KnownFailure(error)
            : new EmailRegistrationResult.Failed();
    }
}
