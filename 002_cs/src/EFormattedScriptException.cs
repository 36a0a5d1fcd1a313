/*
 * Exception type holding just a message, forwarded to the base Exception constructor.
 */
using System;

namespace SYREVIA.ScriptLibrary
{
    public class EFormattedScriptException : Exception
    {
        public EFormattedScriptException(string message) : base(message)
        { }

    }
}
