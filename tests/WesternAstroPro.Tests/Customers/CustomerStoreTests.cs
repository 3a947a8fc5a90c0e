/*
 * The customer book through its use cases on a real encrypted database: App's --customer-selftest
 * flow, the search, and the rules they rest on (the newest session wins, unknown birth data comes
 * back as unknown, deleting one customer leaves the others, the schema can be set up again, and
 * the file needs its key).
 */
using FortuneKit.Application.Customers;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Data.Sqlite;

namespace WesternAstroPro.Tests.Customers;

/// <summary>
/// xUnit builds a new instance of this class for each test, so every test gets its own empty
/// database and the counts asserted below, such as a single hit for an empty search, see only that
/// test's customers.
/// </summary>
public sealed class CustomerStoreTests : IDisposable
{
    private readonly TempDatabase _db = new();

    /// <summary>
    /// The schema has to exist before any use case runs. A constructor can't await, so the setup
    /// blocks until it finishes.
    /// </summary>
    public CustomerStoreTests() => new InitializeCustomerStoreUseCase(_db.Customers).ExecuteAsync().GetAwaiter().GetResult();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The defaults leave the birth date as default(DateOnly) and the time as null, which the store
    /// keeps as unknown. Gender is always Female, which UnknownBirthDateAndTime_ComeBackUnknown
    /// relies on.
    /// </summary>
    private Task<CustomerDto> Create(string name, string kana = "", DateOnly birth = default, TimeOnly? time = null)
        => new CreateCustomerUseCase(_db.Customers).ExecuteAsync(new CreateCustomerRequest(name, kana, birth, time, Gender.Female, "", ""));

    /// <summary>
    /// Only the customer and the theme vary. The rule set id is fixed and every other field is
    /// empty.
    /// </summary>
    private Task<ReadingSessionDto> AddSession(string customerId, string theme)
        => new CreateReadingSessionUseCase(_db.Customers).ExecuteAsync(
            new CreateReadingSessionRequest(customerId, "western_astrology_jp_v1", theme, "", "", "", "", ""));

    private Task<IReadOnlyList<CustomerDto>> Search(string text, int limit = 50, int offset = 0)
        => new SearchCustomersUseCase(_db.Customers).ExecuteAsync(new CustomerSearchQuery(text, limit, offset));

    private Task<IReadOnlyList<ReadingSessionDto>> Sessions(string customerId, int limit = 10)
        => new ListReadingSessionsUseCase(_db.Customers).ExecuteAsync(customerId, limit);

    [Fact]
    public async Task SelfTestFlow_FindsCustomerAndSessionThenNeitherAfterDelete()
    {
        // Eight hex characters of a new GUID make the name unique, so the search can only match
        // this customer.
        var marker = "SELFTEST-" + Guid.NewGuid().ToString("N")[..8];
        var created = await Create(marker, "", new DateOnly(1990, 5, 15), new TimeOnly(10, 30));
        await AddSession(created.CustomerId, "自己テスト");

        var found = Assert.Single(await Search(marker));
        Assert.Equal(created.CustomerId, found.CustomerId);
        Assert.Equal(new TimeOnly(10, 30), found.BirthTime);
        Assert.Equal("自己テスト", Assert.Single(await Sessions(created.CustomerId)).Theme);

        // After the delete, both the search and the session list come back empty, so the
        // customer's sessions go with it.
        await new DeleteCustomerUseCase(_db.Customers).ExecuteAsync(created.CustomerId);

        Assert.Empty(await Search(marker));
        Assert.Empty(await Sessions(created.CustomerId));
    }

    [Fact]
    public async Task Search_EmptyTextListsNewestFirstWithinLimitAndOffset_TextMatchesNameOrKana()
    {
        var first = await Create("山田花子", "やまだはなこ");
        var second = await Create("佐藤一郎", "さとういちろう");
        var third = await Create("鈴木星子", "すずきほしこ");

        // Customers were created first, second, third, so newest first is third, second, first.
        // Limit 2 at offset 0 gives third and second, and offset 2 leaves only first.
        Assert.Equal([third.CustomerId, second.CustomerId], (await Search("", 2, 0)).Select(c => c.CustomerId));
        Assert.Equal([first.CustomerId], (await Search("", 2, 2)).Select(c => c.CustomerId));
        // "いちろう" is part of the second customer's kana and "花子" part of the first customer's name,
        // so matching is on a part of either field.
        Assert.Equal(second.CustomerId, Assert.Single(await Search("いちろう")).CustomerId);
        Assert.Equal(first.CustomerId, Assert.Single(await Search("花子")).CustomerId);
        Assert.Empty(await Search("存在しない"));
    }

    [Fact]
    public async Task Sessions_NewestComesFirstAndGivesTheLastReadingTheme()
    {
        var customer = await Create("山田花子");
        // With no session yet, the last theme is an empty string rather than null.
        Assert.Equal("", Assert.Single(await Search("山田")).LastReadingTheme);
        await AddSession(customer.CustomerId, "恋愛");
        await AddSession(customer.CustomerId, "仕事");

        Assert.Equal(["仕事", "恋愛"], (await Sessions(customer.CustomerId)).Select(s => s.Theme));
        // A limit of 1 keeps only the newest session, which is the one added last.
        Assert.Equal("仕事", Assert.Single(await Sessions(customer.CustomerId, 1)).Theme);
        Assert.Equal("仕事", Assert.Single(await Search("山田")).LastReadingTheme);
    }

    [Fact]
    public async Task UnknownBirthDateAndTime_ComeBackUnknown()
    {
        await Create("生年月日不明");

        var found = Assert.Single(await Search("不明"));
        Assert.Equal(default, found.BirthDate);
        Assert.Null(found.BirthTime);
        Assert.Equal(Gender.Female, found.Gender);
    }

    [Fact]
    public async Task Delete_LeavesOtherCustomersAndTheirSessions()
    {
        var gone = await Create("削除される人");
        var kept = await Create("残る人");
        await AddSession(gone.CustomerId, "恋愛");
        await AddSession(kept.CustomerId, "仕事");

        await new DeleteCustomerUseCase(_db.Customers).ExecuteAsync(gone.CustomerId);

        // An empty search lists every customer, and only the kept one is left.
        Assert.Equal(kept.CustomerId, Assert.Single(await Search("")).CustomerId);
        Assert.Single(await Sessions(kept.CustomerId));
    }

    [Fact]
    public async Task Store_InitializesAgainWithoutLoss_AndOpensOnlyWithItsKey()
    {
        await Create("山田花子");
        // Running the setup a second time over existing data keeps the row.
        await new InitializeCustomerStoreUseCase(_db.Customers).ExecuteAsync();
        Assert.Single(await Search(""));

        // The with-expression copies the options and changes only the key, so this factory reaches
        // the same file without its key.
        var withoutKey = new SqliteConnectionFactory(_db.Options with { Key = "" });
        // The error is awaited across opening, making a command and running a query, since the
        // step that fails is the first read of the file.
        var error = await Assert.ThrowsAsync<SqliteException>(async () =>
        {
            await using var connection = await withoutKey.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM customers";
            await command.ExecuteScalarAsync();
        });
        Assert.Equal(26, error.SqliteErrorCode); // SQLITE_NOTADB: the file is encrypted
    }
}
