using System;

namespace EvveVik.Domain.Exceptions;

public class SolnetixException : Exception
{
    public SolnetixException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

public sealed class SolnetixDataException : SolnetixException
{
    public SolnetixDataException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

public sealed class SolnetixSecurityException : SolnetixException
{
    public SolnetixSecurityException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

public sealed class SolnetixSystemException : SolnetixException
{
    public SolnetixSystemException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
