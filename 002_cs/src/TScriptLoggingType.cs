/*
 * Kinds of script log message; Information is the only one.
 */
namespace SYREVIA.ScriptLibrary
{
    public enum TScriptLoggingType
    {
        Information
    }
}
