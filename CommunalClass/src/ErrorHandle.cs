/*
 * Defines an exception type whose constructors pass the message and inner exception straight to
 * Exception.
 */
using System;
public class ErrorHandle : Exception
{
    public ErrorHandle() { }

    public ErrorHandle(string message) : base(message) { }

    public ErrorHandle(string message, Exception ex) : base(message, ex) { }

    public override Exception GetBaseException()
    {
        return base.GetBaseException();
    }
}
