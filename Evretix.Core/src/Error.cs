/*
 * An exception that also carries the integer At supplied by the raising expression.
 */
using System;

namespace Evretix.Core
{
    public class Error : Exception
    {
        public readonly int At;

        public Error(string? message, int at, Exception? inner = null) : base(message, inner)
        {
            At = at;
        }
    }
}
