/*
 * Carries one script logging message with its level and type; the constructor fills all three
 * properties, which stay settable afterwards.
 */
namespace SYREVIA.ScriptLibrary
{
    using System;
    
    public class TOnScriptLoggingEventArgs : EventArgs
    {
        public TOnScriptLoggingEventArgs(TScriptLoggingLevel loggingLevel_, TScriptLoggingType loggingType_, string text_)
        {
            loggingLevel = loggingLevel_;
            loggingType = loggingType_;
            text = text_;
        }

        public TScriptLoggingLevel loggingLevel { get; set; }
    
        public TScriptLoggingType loggingType { get; set; }
    
        public string text { get; set; }
    }

}
