/*
 * Exception type the engine throws for bracket failures, including wrapped JSON decode errors.
 */
using System;

namespace BracketEngine;

public class BracketException : Exception
{
    public BracketException(string message) : base(message) { }
}
