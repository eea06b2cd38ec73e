namespace SyvoTia.Windows.Bootstrap;

/// <summary>
/// Applies a friend's promo code to this device's subscription.
/// </summary>
internal sealed class PromoClient(BackendClient backend)
{
    internal async Task<PromoSubmitResult> ApplyAsync(string code, CancellationToken cancellationToken)
    {
        var response = await backend.PostAsync(BackendClient.PromoPath,
            new BackendClient.BackendRequest { Code = code }, cancellationToken);
        // A success status with an unreadable body is not Applied; it falls through to the
        // error-code check, and to Failed when there is no code.
        if (response.IsSuccessfulHttpResponse && BackendClient.Read<BackendClient.PromoReply>(response) is { } applied)
            return new PromoSubmitResult.Applied(applied.DaysAdded);
        return BackendClient.ErrorCode(response) is { } error
            ? new PromoSubmitResult.KnownFailure(error)
            : new PromoSubmitResult.Failed();
    }
}
