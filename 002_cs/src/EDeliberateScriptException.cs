/*
 * Exception type whose only data is the message handed to Exception.
 */
namespace SYREVIA.ScriptLibrary
{
    using System;
    
    public class EDeliberateScriptException : Exception
    {
        public EDeliberateScriptException(string message) : base(message)
        { }

    }
}
