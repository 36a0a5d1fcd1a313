/*
 * Event arguments carrying a path, a one-character request type and a result string, all settable.
 */
namespace SYREVIA.ScriptLibrary
{
    using System;
    
    public class TOnRequestEntityFieldValue : EventArgs
    {
        public TOnRequestEntityFieldValue(string path_, char requestType_, ref string resultValue_)
        {
            path = path_;
            requestType = requestType_;
            resultValue = resultValue_;
        }

        public string path { get; set; }
    
        public char requestType { get; set; }
    
        /// <summary>
        /// Holds the constructor's value until replaced through the setter.
        /// </summary>
        public string resultValue { get; set; }
    }

}
