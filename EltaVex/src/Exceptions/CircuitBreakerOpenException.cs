/*
 * Thrown by ExecuteWithRetryAsync while a breaker is open and its wait has not passed; both
 * constructors fix the code "CIRCUIT_BREAKER_OPEN".
 */
using System;

namespace EltaVex.Exceptions;

/// <summary>
/// Circuit breaker open exception
/// </summary>
public class CircuitBreakerOpenException : ZalroNixException
{
    public CircuitBreakerOpenException(string message) : base(message, "CIRCUIT_BREAKER_OPEN") { }
    public CircuitBreakerOpenException(string message, Exception innerException) : base(message, "CIRCUIT_BREAKER_OPEN", innerException) { }
}
