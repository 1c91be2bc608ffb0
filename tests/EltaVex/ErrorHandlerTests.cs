/*
 * Checks ZalroNixErrorHandler's retry loop, error categories, counters, events and per-operation
 * circuit breaker. xUnit builds a new class instance for each test, so each test starts with a
 * fresh handler and zero counters. FastRetries keeps retry delays to a few milliseconds.
 */
using EltaVex.ErrorHandling;
using EltaVex.Exceptions;
using Microsoft.Extensions.Logging.Abstractions;

namespace X2ExcelExport.Tests.EltaVex;

public class ErrorHandlerTests
{
    /// <summary>
    /// MaxAttempts counts retries after the first call: with 3, an always-failing operation runs 4
    /// times.
    /// </summary>
    private static readonly RetryPolicy FastRetries = new()
    {
        MaxAttempts = 3,
        BaseDelay = TimeSpan.FromMilliseconds(1),
        MaxDelay = TimeSpan.FromMilliseconds(5)
    };

    private readonly ZalroNixErrorHandler _handler = new(NullLogger<ZalroNixErrorHandler>.Instance);

    [Fact]
    public async Task RecoverableFailuresAreRetriedUntilTheOperationSucceeds()
    {
        var calls = 0;
        var occurred = new List<ErrorOccurredEventArgs>();
        ErrorRecoveredEventArgs? recovered = null;
        _handler.ErrorOccurred += (_, e) => occurred.Add(e);
        _handler.ErrorRecovered += (_, e) => recovered = e;

        // Trace: calls 1 and 2 throw TimeoutException, a recoverable error, and call 3 returns 42.
        // That gives two errors, two ErrorOccurred events for attempts 1 and 2, and one successful
        // retry.
        var result = await _handler.ExecuteWithRetryAsync("read", () =>
        {
            if (++calls <= 2)
                throw new TimeoutException("no answer");
            return Task.FromResult(42);
        }, FastRetries);

        Assert.Equal(42, result);
        Assert.Equal(3, calls);
        Assert.Equal(2, _handler.TotalErrors);
        Assert.Equal(2, _handler.RecoverableErrors);
        Assert.Equal(1, _handler.SuccessfulRetries);
        Assert.Equal(new[] { 1, 2 }, occurred.Select(e => e.AttemptNumber));
        Assert.All(occurred, e => Assert.Equal(ErrorCategory.Recoverable, e.Category));
        // TotalAttempts includes the successful call, and LastException is the last timeout seen.
        Assert.Equal(3, recovered!.TotalAttempts);
        Assert.IsType<TimeoutException>(recovered.LastException);
    }

    [Fact]
    public async Task FatalErrorIsThrownWithoutRetry()
    {
        var calls = 0;

        // The type argument is explicit because a lambda that only throws gives nothing to infer
        // the result type from.
        await Assert.ThrowsAsync<ArgumentException>(() => _handler.ExecuteWithRetryAsync<int>("write", () =>
        {
            calls++;
            throw new ArgumentException("bad path");
        }, FastRetries));

        // An ArgumentException is fatal, so it is rethrown after one call and is not counted as
        // recoverable.
        Assert.Equal(1, calls);
        Assert.Equal(1, _handler.FatalErrors);
        Assert.Equal(0, _handler.RecoverableErrors);
    }

    [Fact]
    public async Task RetriesEndWithTheLastErrorOnceAttemptsRunOut()
    {
        var calls = 0;

        await Assert.ThrowsAsync<IOException>(() => _handler.ExecuteWithRetryAsync<int>("send", () =>
        {
            calls++;
            throw new IOException("pipe");
        }, FastRetries));

        // 1 first call + 3 retries = 4 calls, after which the last IOException propagates
        // unchanged.
        Assert.Equal(FastRetries.MaxAttempts + 1, calls);
    }

    [Fact]
    public async Task FiveFailuresOpenTheCircuitBreaker()
    {
        var calls = 0;
        CircuitBreakerTrippedEventArgs? tripped = null;
        _handler.CircuitBreakerTripped += (_, e) => tripped = e;
        // MaxAttempts 4 gives 5 calls, exactly the five failures that trip the breaker.
        var policy = new RetryPolicy { MaxAttempts = 4, BaseDelay = TimeSpan.FromMilliseconds(1), MaxDelay = TimeSpan.FromMilliseconds(1) };
        Func<Task<int>> failing = () =>
        {
            calls++;
            throw new TimeoutException();
        };

        await Assert.ThrowsAsync<TimeoutException>(() => _handler.ExecuteWithRetryAsync("poll", failing, policy));
        Assert.Equal(5, calls);
        Assert.Equal("poll", tripped!.OperationName);
        Assert.Equal(5, tripped.FailureCount);

        // While the breaker is open, the call is refused before the operation runs: calls and
        // TotalErrors both stay at 5.
        var open = await Assert.ThrowsAsync<CircuitBreakerOpenException>(() => _handler.ExecuteWithRetryAsync("poll", failing, policy));
        Assert.Equal("CIRCUIT_BREAKER_OPEN", open.ErrorCode);
        Assert.Equal(5, calls);
        Assert.Equal(5, _handler.TotalErrors);

        // Other operations keep their own breaker.
        Assert.Equal(1, await _handler.ExecuteWithRetryAsync("other", () => Task.FromResult(1), policy));
    }

    [Fact]
    public async Task OccasionalFailuresAmongSuccessesLeaveTheBreakerClosed()
    {
        CircuitBreakerTrippedEventArgs? tripped = null;
        _handler.CircuitBreakerTripped += (_, e) => tripped = e;

        // Each of the six calls fails once and then succeeds. The breaker stays closed even though
        // six failures occur in total, because each failure is followed by a success.
        for (var call = 0; call < 6; call++)
        {
            var calls = 0;
            // calls is reset each iteration, so the second invocation returns 2.
            Assert.Equal(2, await _handler.ExecuteWithRetryAsync("poll", () =>
                ++calls == 1 ? throw new TimeoutException() : Task.FromResult(calls), FastRetries));
        }

        Assert.Null(tripped);
    }

    [Fact]
    public void ErrorsAreCategorizedByType()
    {
        // Categorization goes by the exception's type: argument, disposal and unsupported errors
        // are fatal.
        Assert.Equal(ErrorCategory.Fatal, _handler.CategorizeError(new ArgumentNullException("x")));
        Assert.Equal(ErrorCategory.Fatal, _handler.CategorizeError(new ObjectDisposedException("x")));
        Assert.Equal(ErrorCategory.Fatal, _handler.CategorizeError(new NotSupportedException()));
        Assert.Equal(ErrorCategory.Recoverable, _handler.CategorizeError(new TaskCanceledException()));
        Assert.Equal(ErrorCategory.Recoverable, _handler.CategorizeError(new FileNotFoundException()));
        // MacDeviceErrorException is recoverable, while MacTimeoutException comes out as Unknown.
        Assert.Equal(ErrorCategory.Recoverable, _handler.CategorizeError(new MacDeviceErrorException("nak", 0x0202, 2)));
        Assert.Equal(ErrorCategory.Unknown, _handler.CategorizeError(new MacTimeoutException("late", 0x0202, 2500, 3)));
    }

    [Fact]
    public async Task SynchronousCallsWrapFailuresAndDisposedHandlerRefuses()
    {
        // The synchronous wrapper surfaces the failure as an AggregateException, with the original
        // as its inner exception.
        var error = Assert.Throws<AggregateException>(() =>
            _handler.ExecuteWithRetry<int>("sync", () => throw new InvalidOperationException("state"), FastRetries));
        Assert.IsType<InvalidOperationException>(error.InnerException);

        // From a UI thread, blocked in the call, a retry delay must not wait for that thread.
        var calls = 0;
        // UiThread runs posted work on the same thread that waits for the call. If the retry delay
        // resumed on that context, it would never run, and the 5 s join would fail. Call 1 throws
        // and call 2 returns 2.
        Assert.Equal(2, new UiThread().Run(() => Task.FromResult(
            _handler.ExecuteWithRetry("ui", () => ++calls == 1 ? throw new TimeoutException() : calls, FastRetries)), 5000));

        _handler.Dispose();
        // After Dispose, even the overload using the default policy throws
        // ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => _handler.ExecuteWithRetryAsync("sync", () => Task.FromResult(0)));
    }
}
