/*
 * Lists the premium batch kinds, with Techo first so that it is the default value 0.
 */
namespace WesternAstroPro.Application.Operations;

public enum PremiumBatchKind
{
    Techo,
    Diff,
    Monthly,
}
