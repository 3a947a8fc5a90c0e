/*
 * Turns a comma-separated list of report kinds into distinct PremiumBatchKind values, and chooses
 * which customers to produce them for. Parse falls back to all three kinds whenever the text
 * yields nothing it recognises. SelectTargets narrows the customers to an optional id list and
 * splits them into targets that have a birth date and the names of those skipped.
 */
namespace WesternAstroPro.Application.Operations;

using FortuneKit.Domain;

public static class PremiumBatchKinds
{
    public static readonly IReadOnlyList<PremiumBatchKind> All =
    [
        PremiumBatchKind.Techo,
        PremiumBatchKind.Diff,
        PremiumBatchKind.Monthly,
    ];

    public static IReadOnlyList<PremiumBatchKind> Parse(string kindsText)
    {
        if (string.IsNullOrWhiteSpace(kindsText))
        {
            return All;
        }

        var result = new List<PremiumBatchKind>();
        foreach (var part in kindsText.Split(",", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // English keys match in any letter case, and each kind also accepts a Japanese short
            // name and full name, while unknown parts become null and are dropped.
            var kind = part.ToLowerInvariant() switch
            {
                "techo" or "手帳" or "年間トランジット手帳" => PremiumBatchKind.Techo,
                "diff" or "差分" or "リピーター差分レポート" => PremiumBatchKind.Diff,
                "monthly" or "月運" or "月運深掘りレポート" => PremiumBatchKind.Monthly,
                _ => (PremiumBatchKind?)null,
            };

            // Duplicates keep their first position, so "monthly, techo, monthly" gives Monthly
            // then Techo.
            if (kind is not null && !result.Contains(kind.Value))
            {
                result.Add(kind.Value);
            }
        }

        // If every part was unknown, as with "xyz", all kinds are returned instead of an empty
        // list.
        return result.Count > 0 ? result : All;
    }
}

public sealed record PremiumBatchTarget(
    string CustomerId,
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    Gender Gender);

public static class PremiumBatchPlanner
{
    public static SelectionResult SelectTargets(
        IEnumerable<(string CustomerId, string DisplayName, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender)> customers,
        IReadOnlyCollection<string>? selectedCustomerIds = null)
    {
        // A null or empty id collection selects every customer rather than none.
        var filtered = selectedCustomerIds is { Count: > 0 }
            ? customers.Where(c => selectedCustomerIds.Contains(c.CustomerId))
            : customers;

        var targets = new List<PremiumBatchTarget>();
        var skipped = new List<string>();
        foreach (var customer in filtered)
        {
            // The default DateOnly marks a missing birth date, and such customers are skipped
            // instead of becoming targets.
            if (customer.BirthDate == default)
            {
                // A skipped customer is reported by display name, or by id when the name is blank.
                skipped.Add(string.IsNullOrWhiteSpace(customer.DisplayName) ? customer.CustomerId : customer.DisplayName);
                continue;
            }

            targets.Add(new PremiumBatchTarget(
                customer.CustomerId,
                customer.DisplayName,
                customer.BirthDate,
                customer.BirthTime,
                customer.Gender));
        }

        return new SelectionResult(targets, skipped);
    }

    public sealed record SelectionResult(
        IReadOnlyList<PremiumBatchTarget> Targets,
        IReadOnlyList<string> SkippedNames);
}
