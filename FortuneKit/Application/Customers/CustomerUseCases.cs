/*
 * The customer book's use cases as the shell and the command-line modes call them: each hands
 * its request to ICustomerRepository. InitializeCustomerStore creates the tables and may run any
 * number of times; DeleteCustomer also deletes the customer's reading sessions. The app registers
 * UpdateCustomer, but no screen or mode edits a stored customer, so it holds nothing.
 */
namespace FortuneKit.Application.Customers;

/// <summary>顧客ストアの初期化（スキーマ作成）。</summary>
public sealed class InitializeCustomerStoreUseCase
{
    private readonly ICustomerRepository _repository;
    public InitializeCustomerStoreUseCase(ICustomerRepository repository) => _repository = repository;
    public Task ExecuteAsync(CancellationToken cancellationToken = default) => _repository.InitializeAsync(cancellationToken);
}

/// <summary>顧客検索。</summary>
public sealed class SearchCustomersUseCase
{
    private readonly ICustomerRepository _repository;
    public SearchCustomersUseCase(ICustomerRepository repository) => _repository = repository;
    public Task<IReadOnlyList<CustomerDto>> ExecuteAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default)
        => _repository.SearchAsync(query, cancellationToken);
}

/// <summary>顧客登録。</summary>
public sealed class CreateCustomerUseCase
{
    private readonly ICustomerRepository _repository;
    public CreateCustomerUseCase(ICustomerRepository repository) => _repository = repository;
    public Task<CustomerDto> ExecuteAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
        => _repository.CreateAsync(request, cancellationToken);
}

/// <summary>顧客情報の更新。</summary>
public sealed class UpdateCustomerUseCase;

/// <summary>顧客削除（鑑定履歴も削除）。</summary>
public sealed class DeleteCustomerUseCase
{
    private readonly ICustomerRepository _repository;
    public DeleteCustomerUseCase(ICustomerRepository repository) => _repository = repository;
    public Task ExecuteAsync(string customerId, CancellationToken cancellationToken = default)
        => _repository.DeleteAsync(customerId, cancellationToken);
}

/// <summary>鑑定履歴の記録。</summary>
public sealed class CreateReadingSessionUseCase
{
    private readonly ICustomerRepository _repository;
    public CreateReadingSessionUseCase(ICustomerRepository repository) => _repository = repository;
    public Task<ReadingSessionDto> ExecuteAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default)
        => _repository.CreateSessionAsync(request, cancellationToken);
}

/// <summary>顧客別の鑑定履歴（新しい順）。</summary>
public sealed class ListReadingSessionsUseCase
{
    private readonly ICustomerRepository _repository;
    public ListReadingSessionsUseCase(ICustomerRepository repository) => _repository = repository;
    public Task<IReadOnlyList<ReadingSessionDto>> ExecuteAsync(string customerId, int limit, CancellationToken cancellationToken = default)
        => _repository.ListSessionsAsync(customerId, limit, cancellationToken);
}
