/*
 * The customer book's requests, the rows it hands back and the store contract the use cases run
 * on. A customer's BirthDate of default means the birth date is unknown, and a null BirthTime an
 * unknown time. LastReadingTheme is the theme of the customer's newest reading session, or empty.
 * A reading session records which rule set and theme a reading used, with free text fields for
 * the input, the chart summary, the reading, its polished form and a memo.
 */
using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

/// <summary>顧客検索条件。Text が空なら全件（新しい順）。氏名・かなの部分一致。</summary>
public sealed record CustomerSearchQuery(string Text, int Limit, int Offset);

/// <summary>顧客登録内容。</summary>
public sealed record CreateCustomerRequest(string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender, string Contact, string Memo);

/// <summary>顧客。</summary>
public sealed record CustomerDto(string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender, string Contact, string Memo, string LastReadingTheme);

/// <summary>鑑定履歴の記録内容。</summary>
public sealed record CreateReadingSessionRequest(string CustomerId, string RuleSetId, string Theme, string InputSummary, string ChartSummary, string ReadingText, string PolishedText, string Memo);

/// <summary>鑑定履歴（一回分）。</summary>
public sealed record ReadingSessionDto(string SessionId, string CustomerId, string RuleSetId, string Theme, string InputSummary, string ChartSummary, string ReadingText, string PolishedText, string Memo, DateTimeOffset CreatedAt);

/// <summary>顧客と鑑定履歴の保存先。</summary>
public interface ICustomerRepository
{
    Task InitializeAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken);
    Task<CustomerDto> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken);
    /// <summary>Deletes the customer together with the customer's reading sessions.</summary>
    Task DeleteAsync(string customerId, CancellationToken cancellationToken);
    Task<ReadingSessionDto> CreateSessionAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken);
    /// <summary>The customer's sessions, newest first, at most limit of them.</summary>
    Task<IReadOnlyList<ReadingSessionDto>> ListSessionsAsync(string customerId, int limit, CancellationToken cancellationToken);
}
