/*
 * Exception type that adds no members of its own; its four constructors pass the message, inner
 * exception or serialization data straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Belmetra.Client.Operations;

[Serializable]
internal class NotConnectedException : Exception
{
    public NotConnectedException()
    {
    }

    public NotConnectedException(string message) : base(message)
    {
    }

    public NotConnectedException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected NotConnectedException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
