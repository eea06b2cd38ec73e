/*
 * Holds shared string constants: result codes tagged with kkt-code or esm-code prefixes, two
 * argument tokens, and the ESM bundle schema tag and manifest file name.
 */
namespace Lanterex.Contracts;

public static class KktResultCodes
{
    public const string DataOutputSticky = "kkt-code:data-output-sticky";

    public const string KeepOpenCheckArg = "keep-open-check";

    public const string EsmRegisterNotConfirmed = "esm-code:register-not-confirmed";

    public const string KeepOpenCheckAskCashierArg = "keep-open-check+ask-cashier";
}

public static class EsmBundleSchema
{
    public const string V1 = "lanterex.esm-bundle/v1";

    public const string FileName = "lanterex-esm-manifest.json";
}
