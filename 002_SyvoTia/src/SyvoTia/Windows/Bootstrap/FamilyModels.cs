using System.Text.Json.Serialization;

namespace SyvoTia.Windows.Bootstrap
{
    /// <summary>
    /// Explicit numbers keep stored or serialized values stable when members are reordered.
    /// </summary>
    internal enum FamilyRole
    {
        Classic = 0,
        Root = 1,
        Child = 2
    }

    internal enum FamilyMutation
    {
        Enable = 0,
        Disable = 1,
        Join = 2,
        Leave = 3
    }

    /// <summary>
    /// The device's place in a family plan as the backend last reported it. It is stored inside
    /// the operational cache, so it must survive a JSON round trip unchanged.
    /// </summary>
    internal sealed record FamilySnapshot(
        FamilyRole Role,
        bool Available,
        string? FamilyRefId = null,
        int? TotalDevices = null,
        int? MaxDevices = null,
        bool Broken = false)
    {
        /// <summary>
        /// A known role, a family code in its canonical form when present, and device counts that
        /// are not negative and do not exceed the maximum.
        /// </summary>
        internal bool IsValid() =>
            Enum.IsDefined(Role)
            && (FamilyRefId is null || FamilyCode.Normalize(FamilyRefId) == FamilyRefId)
            && TotalDevices is null or >= 0
            && MaxDevices is null or >= 0
            && !(TotalDevices > MaxDevices);
    }

    /// <summary>
    /// Outcome of one family change. Rejected carries the backend's error code, if it sent one.
    /// </summary>
    internal abstract record FamilyMutationResult
    {
        private FamilyMutationResult()
        {
        }

        internal sealed record Success : FamilyMutationResult;

        internal sealed record Rejected(string? Error) : FamilyMutationResult;

        internal sealed record NetworkError : FamilyMutationResult;
    }
}
