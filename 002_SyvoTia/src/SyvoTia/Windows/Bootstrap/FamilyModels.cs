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
}
