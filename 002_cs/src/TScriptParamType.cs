namespace SYREVIA.ScriptLibrary
{
    /// <summary>
    /// Which part of a script line is being read: it decides which characters end a parameter.
    /// </summary>
    public enum TScriptParamType
    {
        /// <summary>
        /// The default value, zero, which an unset field of this type holds.
        /// </summary>
        None,
        Bracket,
        FieldPath,
        FunctionParameter
    }
}
