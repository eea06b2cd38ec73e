/*
 * Two danger levels for a block: Safe (0) and Confirm (1).
 */
namespace Lanterex.Contracts.Scenarios;

public enum BlockDanger
{
    Safe = 0,
    Confirm = 1
}
