namespace SyvoTia.Windows.Bootstrap;

/// <summary>
/// Starts a renewal payment; the backend answers with the page where the user confirms it.
/// </summary>
internal sealed class PaymentClient(BackendClient backend)
{
    internal async Task<PaymentResult> BeginAsync(int months, CancellationToken cancellationToken)
    {
        var response = await backend.PostAsync(BackendClient.PaymentPath,
            new BackendClient.BackendRequest { Months = months }, cancellationToken);
        return response.IsSuccessfulHttpResponse
            && BackendClient.Read<BackendClient.PaymentReply>(response)?.ConfirmationUrl is { } text
            && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            ? new PaymentResult.ConfirmationUri(uri)
            : new PaymentResult.Failed();
    }
}
