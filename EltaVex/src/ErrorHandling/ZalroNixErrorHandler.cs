using EltaVex.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace EltaVex.ErrorHandling;

/// <summary>
/// Comprehensive error handling system with categorization, retry logic, and circuit breaker patterns
/// </summary>
public class ZalroNixErrorHandler : IDisposable
{
    private readonly ILogger<ZalroNixErrorHandler> _logger;
    private readonly ConcurrentDictionary<string, CircuitBreakerState> _circuitBreakers;
    private readonly ConcurrentDictionary<string, RetryPolicy> _retryPolicies;
    private readonly object _lockObject = new();
    private volatile bool _disposed;

    // Statistics
    private long _totalErrors;
    private long _recoverableErrors;
    private long _fatalErrors;
    private long _successfulRetries;

    public long TotalErrors => _totalErrors;
    public long RecoverableErrors => _recoverableErrors;
    public long FatalErrors => _fatalErrors;
    public long SuccessfulRetries => _successfulRetries;

    /// <summary>
    /// Event fired when an error occurs
    /// </summary>
    public event EventHandler<ErrorOccurredEventArgs>? ErrorOccurred;

    /// <summary>
    /// Event fired when an error is recovered
    /// </summary>
    public event EventHandler<ErrorRecoveredEventArgs>? ErrorRecovered;

    /// <summary>
    /// Event fired when circuit breaker trips
    /// </summary>
    public event EventHandler<CircuitBreakerTrippedEventArgs>? CircuitBreakerTripped;

    public ZalroNixErrorHandler(ILogger<ZalroNixErrorHandler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _circuitBreakers = new ConcurrentDictionary<string, CircuitBreakerState>();
        _retryPolicies = new ConcurrentDictionary<string, RetryPolicy>();

        _logger.LogInformation("ZalroNixErrorHandler initialized");
    }

    /// <summary>
    /// Execute an operation with comprehensive error handling, retry logic, and circuit breaker protection
    /// </summary>
    /// <typeparam name="T">Return type of the operation</typeparam>
    /// <param name="operationName">Name of the operation for logging and circuit breaker purposes</param>
    /// <param name="operation">The operation to execute</param>
    /// <param name="customRetryPolicy">Custom retry policy (optional)</param>
    /// <returns>Result of the operation</returns>
    public async Task<T> ExecuteWithRetryAsync<T>(string operationName, Func<Task<T>> operation, RetryPolicy? customRetryPolicy = null)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ZalroNixErrorHandler));

        var retryPolicy = customRetryPolicy ?? GetDefaultRetryPolicy(operationName);
        var circuitBreaker = GetOrCreateCircuitBreaker(operationName);

        // Check circuit breaker
        lock (circuitBreaker)
        {
            if (circuitBreaker.State == CircuitBreakerStateEnum.Open)
            {
                if (DateTime.UtcNow < circuitBreaker.NextAttemptTime)
                {
                    throw new CircuitBreakerOpenException($"Circuit breaker is open for operation: {operationName}");
                }

                // Move to half-open state for testing
                circuitBreaker.State = CircuitBreakerStateEnum.HalfOpen;
                _logger.LogInformation("Circuit breaker moved to half-open state for operation: {OperationName}", operationName);
            }
        }

        var attempt = 0;
        Exception? lastException = null;

        // MaxAttempts counts retries, so the operation runs up to MaxAttempts + 1 times (4 with
        // the default of 3).
        while (attempt <= retryPolicy.MaxAttempts)
        {
            try
            {
                attempt++;
                _logger.LogDebug("Executing operation: {OperationName} (attempt {Attempt}/{MaxAttempts})", 
                    operationName, attempt, retryPolicy.MaxAttempts + 1);

                var result = await operation();

                // Success - close a half-open breaker, and clear the failures a closed one has counted
                lock (circuitBreaker)
                {
                    if (circuitBreaker.State == CircuitBreakerStateEnum.HalfOpen)
                    {
                        circuitBreaker.State = CircuitBreakerStateEnum.Closed;
                        circuitBreaker.FailureCount = 0;
                        _logger.LogInformation("Circuit breaker closed after successful operation: {OperationName}", operationName);
                    }
                    else if (circuitBreaker.State == CircuitBreakerStateEnum.Closed)
                    {
                        circuitBreaker.FailureCount = 0;
                    }
                }

                if (attempt > 1)
                {
                    Interlocked.Increment(ref _successfulRetries);
                    _logger.LogInformation("Operation succeeded after {Attempt} attempts: {OperationName}", attempt, operationName);
                    ErrorRecovered?.Invoke(this, new ErrorRecoveredEventArgs(operationName, attempt, lastException));
                }

                return result;
            }
            catch (Exception ex)
            {
                lastException = ex;
                Interlocked.Increment(ref _totalErrors);

                var errorCategory = CategorizeError(ex);
                if (errorCategory == ErrorCategory.Recoverable)
                {
                    Interlocked.Increment(ref _recoverableErrors);
                }
                else
                {
                    Interlocked.Increment(ref _fatalErrors);
                }

                _logger.LogWarning(ex, "Operation failed: {OperationName} (attempt {Attempt}/{MaxAttempts}) - Category: {ErrorCategory}", 
                    operationName, attempt, retryPolicy.MaxAttempts + 1, errorCategory);

                // Update circuit breaker
                UpdateCircuitBreaker(circuitBreaker, operationName);

                // Fire error occurred event
                ErrorOccurred?.Invoke(this, new ErrorOccurredEventArgs(operationName, ex, attempt, errorCategory));

                // Check if we should retry
                if (attempt > retryPolicy.MaxAttempts || errorCategory == ErrorCategory.Fatal)
                {
                    _logger.LogError(ex, "Operation failed permanently: {OperationName} after {Attempt} attempts", operationName, attempt);
                    // Rethrows the original exception with its stack trace intact.
                    throw;
                }

                // Calculate delay with exponential backoff
                var delay = CalculateRetryDelay(attempt, retryPolicy);
                _logger.LogDebug("Waiting {Delay}ms before retry for operation: {OperationName}", delay.TotalMilliseconds, operationName);
                await Task.Delay(delay);
            }
        }

        // This should never be reached, but just in case
        throw lastException ?? new InvalidOperationException($"Operation failed: {operationName}");
    }

    /// <summary>
    /// Execute a synchronous operation with retry logic
    /// </summary>
    public T ExecuteWithRetry<T>(string operationName, Func<T> operation, RetryPolicy? customRetryPolicy = null)
    {
        // Blocks on the async path, run on the thread pool so its retry delays never wait for the
        // caller's blocked synchronization context; failures arrive wrapped in AggregateException.
        return Task.Run(() => ExecuteWithRetryAsync(operationName, () => Task.FromResult(operation()), customRetryPolicy)).Result;
    }

    /// <summary>
    /// Categorize an error as recoverable or fatal
    /// </summary>
    public ErrorCategory CategorizeError(Exception exception)
    {
        // Order matters: ArgumentNullException must precede ArgumentException, and
        // ObjectDisposedException matches InvalidOperationException and is Fatal.
        return exception switch
        {
            // Fatal errors - unlikely to be resolved by retry
            ArgumentNullException => ErrorCategory.Fatal,
            ArgumentException => ErrorCategory.Fatal,
            InvalidOperationException => ErrorCategory.Fatal,
            NotSupportedException => ErrorCategory.Fatal,
            UnauthorizedAccessException => ErrorCategory.Fatal,
            
            // USB/Device errors - typically recoverable
            TimeoutException => ErrorCategory.Recoverable,
            OperationCanceledException => ErrorCategory.Recoverable,
            System.IO.IOException => ErrorCategory.Recoverable,
            
            // Other exceptions - matched by type name, otherwise unknown
            _ when exception.GetType().Name.Contains("Usb") => ErrorCategory.Recoverable,
            _ when exception.GetType().Name.Contains("Hid") => ErrorCategory.Recoverable,
            _ when exception.GetType().Name.Contains("Device") => ErrorCategory.Recoverable,
            _ => ErrorCategory.Unknown
        };
    }

    /// <summary>
    /// Get default retry policy for an operation
    /// </summary>
    private RetryPolicy GetDefaultRetryPolicy(string operationName)
    {
        // Cached per name on first use, so later changes to the default values do not affect names
        // already seen.
        return _retryPolicies.GetOrAdd(operationName, _ => new RetryPolicy
        {
            MaxAttempts = 3,
            BaseDelay = TimeSpan.FromMilliseconds(500),
            MaxDelay = TimeSpan.FromSeconds(10),
            BackoffMultiplier = 2.0
        });
    }

    /// <summary>
    /// Get or create circuit breaker for an operation
    /// </summary>
    private CircuitBreakerState GetOrCreateCircuitBreaker(string operationName)
    {
        return _circuitBreakers.GetOrAdd(operationName, _ => new CircuitBreakerState
        {
            FailureThreshold = 5,
            TimeoutDuration = TimeSpan.FromMinutes(1)
        });
    }

    /// <summary>
    /// Update circuit breaker state after a failed operation
    /// </summary>
    private void UpdateCircuitBreaker(CircuitBreakerState circuitBreaker, string operationName)
    {
        lock (circuitBreaker)
        {
            circuitBreaker.FailureCount++;

            // The FailureCount check keeps the trip event from firing again while the breaker is
            // already Open.
            if (circuitBreaker.FailureCount >= circuitBreaker.FailureThreshold && 
                circuitBreaker.State != CircuitBreakerStateEnum.Open)
            {
                circuitBreaker.State = CircuitBreakerStateEnum.Open;
                // After this time the next call is let through as a half-open test.
                circuitBreaker.NextAttemptTime = DateTime.UtcNow.Add(circuitBreaker.TimeoutDuration);
                
                _logger.LogWarning("Circuit breaker opened for operation: {OperationName} after {FailureCount} failures", 
                    operationName, circuitBreaker.FailureCount);
                
                CircuitBreakerTripped?.Invoke(this, new CircuitBreakerTrippedEventArgs(operationName, circuitBreaker.FailureCount));
            }
        }
    }

    /// <summary>
    /// Calculate retry delay with exponential backoff
    /// </summary>
    private TimeSpan CalculateRetryDelay(int attempt, RetryPolicy retryPolicy)
    {
        var delay = retryPolicy.BaseDelay;
        
        // Exponential backoff
        for (var i = 1; i < attempt; i++)
        {
            delay = TimeSpan.FromMilliseconds(delay.TotalMilliseconds * retryPolicy.BackoffMultiplier);
        }

        // Cap at max delay
        if (delay > retryPolicy.MaxDelay)
        {
            delay = retryPolicy.MaxDelay;
        }

        return delay;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Only marks the handler disposed; breaker and policy state stay in memory.
        _disposed = true;
        _logger.LogInformation("ZalroNixErrorHandler disposed. Stats - Total: {Total}, Recoverable: {Recoverable}, Fatal: {Fatal}, Successful Retries: {SuccessfulRetries}", 
            _totalErrors, _recoverableErrors, _fatalErrors, _successfulRetries);
    }
}

/// <summary>
/// Circuit breaker state for an operation
/// </summary>
public class CircuitBreakerState
{
    public CircuitBreakerStateEnum State { get; set; } = CircuitBreakerStateEnum.Closed;
    public int FailureCount { get; set; }
    public int FailureThreshold { get; set; } = 5;
    public DateTime NextAttemptTime { get; set; }
    public TimeSpan TimeoutDuration { get; set; } = TimeSpan.FromMinutes(1);
}

/// <summary>
/// Retry policy configuration
/// </summary>
public class RetryPolicy
{
    /// <summary>
    /// Number of retries after the first attempt, not the total number of calls.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;
    public TimeSpan BaseDelay { get; set; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Applied once per earlier attempt; 1.0 gives a constant delay.
    /// </summary>
    public double BackoffMultiplier { get; set; } = 2.0;
}

/// <summary>
/// Error category enumeration
/// </summary>
public enum ErrorCategory
{
    Unknown,
    Recoverable,
    Fatal
}

/// <summary>
/// Circuit breaker state enumeration
/// </summary>
public enum CircuitBreakerStateEnum
{
    Closed,
    Open,
    HalfOpen
}

/// <summary>
/// Event args for error occurred event
/// </summary>
public class ErrorOccurredEventArgs : EventArgs
{
    public string OperationName { get; }
    public Exception Exception { get; }
    public int AttemptNumber { get; }
    public ErrorCategory Category { get; }

    public ErrorOccurredEventArgs(string operationName, Exception exception, int attemptNumber, ErrorCategory category)
    {
        OperationName = operationName;
        Exception = exception;
        AttemptNumber = attemptNumber;
        Category = category;
    }
}

/// <summary>
/// Event args for error recovered event
/// </summary>
public class ErrorRecoveredEventArgs : EventArgs
{
    public string OperationName { get; }
    public int TotalAttempts { get; }
    public Exception? LastException { get; }

    public ErrorRecoveredEventArgs(string operationName, int totalAttempts, Exception? lastException)
    {
        OperationName = operationName;
        TotalAttempts = totalAttempts;
        LastException = lastException;
    }
}

/// <summary>
/// Event args for circuit breaker tripped event
/// </summary>
public class CircuitBreakerTrippedEventArgs : EventArgs
{
    public string OperationName { get; }
    public int FailureCount { get; }

    public CircuitBreakerTrippedEventArgs(string operationName, int failureCount)
    {
        OperationName = operationName;
        FailureCount = failureCount;
    }
}
