/*
 * Levels a script log message can carry; Normal is the only one.
 */
namespace SYREVIA.ScriptLibrary
{
    public enum TScriptLoggingLevel
    {
        Normal
    }
}
