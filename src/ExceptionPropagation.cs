/*
 * Rethrows an exception with its original stack trace; the trailing throw satisfies DoesNotReturn
 * flow analysis.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

namespace JALLETIX.Library;

internal static class ExceptionPropagation
{
    [DoesNotReturn]
    internal static void Throw(Exception Failure)
    {
        ExceptionDispatchInfo.Capture(Failure).Throw();
        throw new InvalidOperationException("Exception dispatch unexpectedly returned.");
    }
}
