/*
 * Exception tagged with a ReceiptFailure, which is Malformed when none is given.
 */
namespace RalraVel.Licensing;

public sealed class ReceiptValidationException : Exception
{
    public ReceiptValidationException(string message, ReceiptFailure failure = ReceiptFailure.Malformed) : base(message)
    {
        Failure = failure;
    }

    public ReceiptFailure Failure { get; }
}
