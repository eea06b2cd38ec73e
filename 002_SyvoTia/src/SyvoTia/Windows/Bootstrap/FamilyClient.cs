namespace SyvoTia.Windows.Bootstrap;

/// <summary>
/// Changes this device's place in a family plan; Join carries the root device's code.
/// </summary>
internal sealed class FamilyClient(BackendClient backend)
{
    internal async Task<FamilyMutationResult> MutateAsync(FamilyMutation mutation, string? familyCode, CancellationToken cancellationToken)
    {
        var response = await backend.PostAsync(BackendClient.FamilyPath,
            new BackendClient.BackendRequest { Action = mutation, Code = familyCode }, cancellationToken);
        if (response.IsTransportFailure) return new FamilyMutationResult.NetworkError();
        return response.IsSuccessfulHttpResponse
            ? new FamilyMutationResult.Success()
            : new FamilyMutationResult.Rejected(BackendClient.ErrorCode(response));
    }
}
