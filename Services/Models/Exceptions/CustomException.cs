/*
 * Exception whose message is the first constructor argument.
 */
using System;

namespace Models.Exceptions;

public class CustomException : Exception
{
    public CustomException(string message, string details) : base(message) { }
}
