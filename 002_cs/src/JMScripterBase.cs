/*
 * Interprets one line of a small scripting language at a time. ParseScriptLine trims the line and
 * hands it to Script_Command, which takes off the leading command word with GetCommand.
 * Script_Command then either reports control flow (labels, GOTO, GOSUB, TRY, RETURN, EXIT) back
 * through ref outputs or evaluates an expression. ScriptLoop and GetParameter evaluate expressions
 * by calling each other recursively for brackets, function arguments and field-path indexes, both
 * eating from the same ref string as they go. Every value is a string; variables live in two
 * dictionaries keyed by upper-cased names, and field access and tracing go through virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYREVIA.ScriptLibrary
{
    /// <summary>
    /// Parses and runs script lines: assignments, labels, jumps, logging and built-in functions.
    /// </summary>	
    public class JMScripterBase
    {
        /// <summary>
        /// Raised only by the LOG command, carrying the evaluated text at Normal level with
        /// Information type. Because the event starts with an empty delegate, it can be invoked
        /// when no listener has subscribed.
        /// </summary>
        public event EventHandler<TOnScriptLoggingEventArgs> OnScriptLogging = delegate { };

        /// <summary>
        /// Holds script-wide variables, written by SET %name, SetVariable() and Delim() and read
        /// through %name. Every write and read upper-cases the key, so names are case-insensitive.
        /// Nothing in this class creates the dictionary, so it must be assigned before any script
        /// reads or writes a variable.
        /// </summary>
        protected Dictionary<string, string> GlobalVariableCache;
        /// <summary>
        /// Counterpart of GlobalVariableCache for _name variables, filled by SET _name and read by
        /// HandleLocalVariable. Keys are upper-cased the same way. This dictionary is also never
        /// created here, so whoever owns the instance has to assign it first.
        /// </summary>
        public Dictionary<string, string> LocalOnlyVariables;

        public JMScripterBase()
        {
        }

        /// <summary>
        /// Runs one trimmed line and reports what it means through the ref outputs: ThisLabel for a
        /// label line, GotoLabel or GosubLabel for jumps, EndTryLabel and ErrorHandlerLabel for
        /// TRY, and the WasReturn and WasExit flags. No jump is carried out here; the outputs only
        /// describe the line. All outputs are cleared first, so a line that sets nothing leaves
        /// them empty. Every path either returns the empty string or throws.
        /// </summary>
        protected virtual string Script_Command(string scriptpart, ref string ThisLabel, ref string GotoLabel, ref string GosubLabel, ref string EndTryLabel, ref string ErrorHandlerLabel, ref bool WasReturn, ref bool WasExit)
        {
            string cmd;
            string assignValue;
            string result = "";
            string unusedStop = "";
            ThisLabel = "";
            GotoLabel = "";
            GosubLabel = "";
            EndTryLabel = "";
            ErrorHandlerLabel = "";
            WasReturn = false;
            WasExit = false;
            // Any line that contains DECODE, in any letter case, writes an extra DEBUGGING trace
            // entry before parsing; it has no other effect on the line.
            if (scriptpart.ToUpper().Contains("DECODE"))
            {
                Log("DEBUGGING");
            }
            // GetCommand removes the command word, plus a '(' directly after it, from scriptpart,
            // so each branch below sees only its arguments. Upper-casing makes commands
            // case-insensitive, so "goto :x" and "GOTO :x" behave alike.
            cmd = this.GetCommand(ref scriptpart).ToUpper();
            Log(cmd);
            // Try to find commands
            if (!string.IsNullOrEmpty(cmd))
            {
                // A label line such as ":Start" reports itself through ThisLabel. Because cmd was
                // upper-cased, the label comes back as ":START". Targets for GOTO, GOSUB and TRY
                // below keep the script's own letter case instead.
                if (cmd.StartsWith(":"))
                {
                    ThisLabel = cmd;
                    Log("LABEL FOUND \"" + cmd + "\"");
                    return result;
                }
                // A command word that starts with ';' marks the line as a comment. Whatever
                // follows is only written to the trace and never evaluated.
                if (cmd.StartsWith(";"))
                {
                    Log("COMMENT FOUND \"" + scriptpart + "\"");
                    return result;
                }
                // SET passes the rest of the line, for example "%Total = %Total + 5", to
                // Script_Asssignment. The line's only effect is the change to the variable or
                // field.
                if (cmd == "SET")
                {
                    this.Script_Asssignment(scriptpart);
                    return result;
                }
                // IF expects its condition right after the command, closed by ')', as in "IF(%a =
                // 1) GOTO :done". GetCommand has already eaten the '(', so ScriptLoop in Bracket
                // mode evaluates "%a = 1", stops on the ')' and leaves "GOTO :done" in scriptpart.
                if (cmd == "IF")
                {
                    scriptpart = scriptpart.Trim();
                    assignValue = ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.Bracket);
                    // A true condition re-enters Script_Command with the remaining text and the
                    // same ref outputs, so a nested GOTO or SET acts as if it stood alone. A false
                    // condition skips the rest of the line and leaves every output cleared.
                    // TCoreRoutines.AsBool decides which text counts as true.
                    if (TCoreRoutines.AsBool(assignValue))
                    {
                        // run the rest of the line as a command
                        this.Script_Command(scriptpart, ref ThisLabel, ref GotoLabel, ref GosubLabel, ref EndTryLabel, ref ErrorHandlerLabel, ref WasReturn, ref WasExit);
                        return result;
                    }
                }
                else if ((cmd == "LOG"))
                {
                    // LOG uses the same bracketed form as IF, for example LOG("Total " & %Total).
                    // The evaluated text goes to OnScriptLogging listeners, which is separate from
                    // the Log trace hook.
                    scriptpart = scriptpart.Trim();
                    assignValue = ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.Bracket);
                    if (OnScriptLogging != null)
                    {
                        OnScriptLogging(this, new TOnScriptLoggingEventArgs(TScriptLoggingLevel.Normal, TScriptLoggingType.Information, assignValue));
                        return result;
                    }
                }
                else if (cmd == "TRY")
                {
                    // TRY reads two labels in order: the first becomes EndTryLabel and the second
                    // ErrorHandlerLabel. So "TRY :EndTry :Handler" yields ":EndTry" and
                    // ":Handler". GetLabel strips any ':' the script wrote, so the colon is added
                    // back here, and a missing label throws.
                    EndTryLabel = ":" + this.GetLabel(ref scriptpart);
                    ErrorHandlerLabel = ":" + this.GetLabel(ref scriptpart);
                    return result;
                }
                else if (cmd == "GOTO")
                {
                    // "GOTO End" and "GOTO :End" both produce ":End", the same shape as a label
                    // line. Any text after the first space following the label is ignored.
                    GotoLabel = ":" + this.GetLabel(ref scriptpart); // GOTO label
                    return result;
                }
                else if (cmd == "GOSUB")
                {
                    // Follows the same label rule as GOTO. No return point is recorded anywhere in
                    // this class; RETURN only raises WasReturn.
                    GosubLabel = ":" + this.GetLabel(ref scriptpart); // GOSUB label
                    return result;
                }
                else if (cmd == "RETURN")
                {
                    // RETURN and EXIT take no arguments. Any text after them is ignored, and only
                    // the matching flag is raised.
                    WasReturn = true;
                    return result;
                }
                else if (cmd == "EXIT")
                {
                    WasExit = true;
                    return result;
                }
                else if (cmd == "ERROR")
                {
                    // ERROR evaluates a bracketed message and throws EDeliberateScriptException on
                    // both paths, using the text "Error" when the message evaluates to empty.
                    // ParseScriptLine catches it like any other failure and returns false.
                    scriptpart = scriptpart.Trim();
                    string errormsg = ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.Bracket);
                    if (!string.IsNullOrEmpty(errormsg))
                    {
                        throw new EDeliberateScriptException(errormsg);
                    }
                    else
                    {
                        throw new EDeliberateScriptException("Error");
                    }
                }
            }
            // Unrecognised command words end here without an error, as does an IF whose condition
            // was false.
            return result;
        }

        /// <summary>
        /// Splits "name = expression" with GetAssignee, then evaluates the whole expression in None
        /// mode, where no closing bracket is expected. It stores the result according to the name's
        /// first character: % for global, _ for local, * for a field via SetFieldValue, ~ for a
        /// temp field via SetTempFieldValue. Example: "SET %Total = %Total + 5" with TOTAL holding
        /// "10" stores "15" under the key "TOTAL".
        /// </summary>
        protected void Script_Asssignment(string scriptpart)
        {
            string unusedStop = "";
            string assignVariableName = "";
            string assignValue;

            assignVariableName = GetAssignee(ref scriptpart);
            assignValue = ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.None);

            Log(string.Format("\"{0}\" = \"{1}\"", assignVariableName, assignValue));
            if (!string.IsNullOrEmpty(assignVariableName))
            {
                if (assignVariableName.StartsWith("%"))
                {
                    // The sigil is dropped and the name upper-cased, so "SET %total" and a later
                    // "%TOTAL" refer to the same key.
                    string varName = assignVariableName.Remove(0, 1).ToUpper();
                    // An empty result deletes the key instead of storing an empty string. Reading
                    // the name afterwards still gives "", but the key no longer exists in the
                    // dictionary.
                    if (string.IsNullOrEmpty(assignValue))
                    {
                        if (GlobalVariableCache.ContainsKey(varName))
                        {
                            GlobalVariableCache.Remove(varName);
                        }
                    }
                    else
                    {
                        GlobalVariableCache[varName] = assignValue;
                    }
                }
                // _ locals follow the same rule: the sigil is stripped, the name upper-cased, and
                // the key removed when the value is empty.
                if (assignVariableName.StartsWith("_"))
                {
                    string varName = assignVariableName.Remove(0, 1).ToUpper();
                    if (string.IsNullOrEmpty(assignValue))
                    {
                        if (LocalOnlyVariables.ContainsKey(varName))
                        {
                            LocalOnlyVariables.Remove(varName);
                        }
                    }
                    else
                    {
                        LocalOnlyVariables[varName] = assignValue;
                    }
                }
                else if (assignVariableName.StartsWith("*"))
                {
                    // Field names keep their letter case and lose only the sigil. GetAssignee has
                    // already replaced any [%var] or [_var] index with its value. The base
                    // SetFieldValue throws, so * and ~ targets only work in a derived class that
                    // overrides it.
                    this.SetFieldValue(assignVariableName.Remove(0, 1), assignValue);
                }
                else if (assignVariableName.StartsWith("~"))
                {
                    this.SetTempFieldValue(assignVariableName.Remove(0, 1), assignValue);
                }
            }
        }

        /// <summary>
        /// Splits off the leading word, which ends at the first space or the first '(', whichever
        /// comes first; that delimiter is removed too. For example, LOG("hi") gives LOG and leaves
        /// "hi"), and "GOTO :End" gives GOTO and leaves ":End". Commands must be literal words, so
        /// a leading sigil (*, ~, %, _, #) throws. An empty command, such as a line starting with
        /// '(', also throws.
        /// </summary>
        protected string GetCommand(ref string scriptpart)
        {
            string cmd = "";
            scriptpart = scriptpart.Trim();
            // Get the Command

            int endMarkerPos;

            // The command ends at the first space or open bracket
            int endMarkerPosSP = scriptpart.IndexOf(' ');
            int endMarkerPosQuote = scriptpart.IndexOf('(');
            // When both a space and a '(' exist, the earlier one wins. When only '(' exists, it is
            // used. When only a space exists, its position is already in endMarkerPosSP.
            if (endMarkerPosSP >= 0 && endMarkerPosQuote >= 0 && endMarkerPosQuote < endMarkerPosSP)
            {
                endMarkerPosSP = endMarkerPosQuote;
            }
            else if (endMarkerPosSP == -1 && endMarkerPosQuote >= 0)
            {
                endMarkerPosSP = endMarkerPosQuote;
            }
            endMarkerPos = endMarkerPosSP;
            // With neither delimiter the whole text is the command, as with RETURN or EXIT, and no
            // arguments remain.
            if (endMarkerPos == -1)
            {
                endMarkerPos = scriptpart.Length - 1;
                cmd = scriptpart;
                scriptpart = "";
            }
            else
            {
                cmd = scriptpart.Substring(0, endMarkerPos);
                // Removing endMarkerPos + 1 characters takes out the space or '(' itself. With a
                // '(' this is what leaves IF, LOG and ERROR needing only their closing ')'.
                scriptpart = scriptpart.Remove(0, endMarkerPos + 1);
            }

            // command has to be static text, it can never be a stored field value or variable
            if (!string.IsNullOrEmpty(cmd) && cmd[0] == '*')
            {
                // Sigils mark values, not commands, so "%a = 1" written without SET fails here
                // with a message naming the sigil.
                throw new Exception("Expected Command, found Field (*)");
            }
            if (!string.IsNullOrEmpty(cmd) && cmd[0] == '~')
            {
                throw new Exception("Expected Command, found Temp Field (~)");
            }
            if (!string.IsNullOrEmpty(cmd) && cmd[0] == '%')
            {
                throw new Exception("Expected Command, found variable (%)");
            }
            if (!string.IsNullOrEmpty(cmd) && cmd[0] == '_')
            {
                throw new Exception("Expected Command, found local variable (_)");
            }
            if (!string.IsNullOrEmpty(cmd) && cmd[0] == '#')
            {
                throw new Exception("Expected Command, found instance (#)");
            }
            // Only leading whitespace needs trimming from the arguments, because the whole text
            // was trimmed on entry.
            if (!string.IsNullOrEmpty(cmd))
            {
                scriptpart = scriptpart.TrimStart();
            }
            else
            {
                throw new Exception("No Command found. " + scriptpart);
            }
            Log("COMMAND \"" + cmd + "\"");
            return cmd;
        }

        /// <summary>
        /// Takes the next space-delimited word from scriptpart and removes it together with its
        /// delimiter. It strips one leading ':' and throws when nothing is left, so "GOTO" alone
        /// and "GOTO :" both fail. A double quote before the space also throws, through
        /// GetUntilDelimiter.
        /// </summary>
        protected string GetLabel(ref string scriptpart)
        {
            string delimFound = "";
            string labelFound = this.GetUntilDelimiter(scriptpart, " ", true, ref delimFound);
            scriptpart = scriptpart.Remove(0, labelFound.Length + delimFound.Length);
            if (!string.IsNullOrEmpty(labelFound) && labelFound[0] == ':')
            {
                // remove the leading :
                labelFound = labelFound.Remove(0, 1);
            }
            if (string.IsNullOrEmpty(labelFound))
            {
                throw new Exception("No Label provided");
            }
            return labelFound;
        }

        /// <summary>
        /// Finds the '=' that separates the target from the expression. It returns the trimmed
        /// target and leaves the trimmed expression in scriptpart. The target must start with % or
        /// _, or with * or ~, in which case its [%var] and [_var] indexes are resolved. Any other
        /// start throws, and so does a line with no matching '='.
        /// </summary>
        protected string GetAssignee(ref string scriptpart)
        {
            string assignVariableName = "";
            scriptpart = scriptpart.Trim();
            // Matches an '=' only when the text after it does not reach a ']' before meeting a
            // '[', meaning the '=' is not inside an index. In "*Orders[Id=5].Name = 3" the first
            // '=' is followed by "5]" and is skipped. The split happens at " = 3", so the target
            // is "*Orders[Id=5].Name".
            System.Text.RegularExpressions.Regex rg = new System.Text.RegularExpressions.Regex("=(?![^\\[]*[\\]])", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            System.Text.RegularExpressions.Match ms = rg.Match(scriptpart);
            if (ms.Success && ms.Groups.Count > 0)
            {
                assignVariableName = scriptpart.Substring(0, ms.Index).Trim();
                scriptpart = scriptpart.Remove(0, ms.Index + 1).Trim();
            }

            // % and _ targets are returned exactly as written. Only field targets (* and ~) get
            // their index variables substituted.
            if (string.IsNullOrEmpty(assignVariableName) || (assignVariableName[0] != '%' && assignVariableName[0] != '_'))
            {
                if (!string.IsNullOrEmpty(assignVariableName) && assignVariableName[0] == '*')
                {
                    assignVariableName = this.ReplaceFieldWithArrayVariableNotations(assignVariableName);
                    // nothing to do here, it's a set field value
                }
                else if (!string.IsNullOrEmpty(assignVariableName) && assignVariableName[0] == '~')
                {
                    assignVariableName = this.ReplaceFieldWithArrayVariableNotations(assignVariableName);
                }
                else
                {
                    throw new Exception("Assignment variable not found (missing % identifier) e.g. \"%Result = \"");
                }
            }
            // A space inside the target, as in "%my total = 1", throws here.
            if (assignVariableName.IndexOf(' ') >= 0)
            {
                throw new Exception("Assignment variable can not contain spaces. e.g. \"%Result = \"");
            }
            if (string.IsNullOrEmpty(assignVariableName))
            {
                throw new Exception("No Assignment variable. e.g. \"%Result = \".   Script was : " + scriptpart);
            }
            Log("ASSIGNEE \"" + assignVariableName + "\"");
            return assignVariableName;
        }

        /// <summary>
        /// Replaces every [%name] and then every [_name] in a field target with the variable's
        /// current value. For example, "*Orders[%i].Total" with %i holding "2" becomes
        /// "*Orders[2].Total". String.Replace swaps all copies of the same token at once, and the
        /// scan restarts from the beginning after each substitution. A "[%" with no later ']' ends
        /// that pass.
        /// </summary>
        protected string ReplaceFieldWithArrayVariableNotations(string assignee_)
        {
            int arrayvarpos;
            arrayvarpos = assignee_.IndexOf("[%");
            while (arrayvarpos >= 0)
            {
                string remainder = assignee_.Remove(0, arrayvarpos);
                int arrayvarendpos = remainder.IndexOf("]");
                if (arrayvarendpos > 0)
                {
                    // The name runs from just after "[%" up to the first ']'. It is looked up
                    // through HandleVariable, so built-in names such as nl resolve here too.
                    string varName = remainder.Substring(2, arrayvarendpos - 2);

                    assignee_ = assignee_.Replace("[%" + varName + "]", "[" + this.HandleVariable(varName) + "]");
                    arrayvarpos = assignee_.IndexOf("[%");
                }
                else
                {
                    arrayvarpos = -1;
                }
            }
            // Local indexes are handled in a second pass after all global ones, so
            // "*Grid[%row][_col]" resolves row first and then col.
            arrayvarpos = assignee_.IndexOf("[_");
            while (arrayvarpos >= 0)
            {
                string remainder = assignee_.Remove(0, arrayvarpos);
                int arrayvarendpos = remainder.IndexOf("]");
                if (arrayvarendpos > 0)
                {
                    string varName = remainder.Substring(2, arrayvarendpos - 2);

                    assignee_ = assignee_.Replace("[_" + varName + "]", "[" + this.HandleLocalVariable(varName) + "]");
                    arrayvarpos = assignee_.IndexOf("[_");
                }
                else
                {
                    arrayvarpos = -1;
                }
            }
            return assignee_;
        }

        /// <summary>
        /// Reads one operand from the front of scriptpart, removes it and returns its value. The
        /// first character decides the kind: a quote starts a literal, '(' a nested expression, %
        /// and _ variables, and *, ~ and # paths that go to the virtual Handle* hooks. Anything
        /// else is a function call or a bare word. paramType_ says which closing characters the
        /// enclosing ScriptLoop accepts. Terminators such as ',' or ')' stay in place for
        /// ScriptLoop to act on.
        /// </summary>
        protected string GetParameter(ref string scriptpart, TScriptParamType paramType_ = TScriptParamType.None)
        {
            // Expects brackets to have been removed.
            // (Allows a round trip into this function for field paths [* ... *] and $ parameters such as order numbers and customer names)
            string result = "";
            scriptpart = scriptpart.Trim();
            // Temporary marker for doubled quotes while the closing quote is searched for. It is
            // turned back into a single '"' once the literal has been cut out.
            string rSQuot = "?????QUOTE?????";
            string islandName = "";
            int pos = 0;
            bool done = false;
            string endMarkerFoundSpare = "";
            string unusedStop = "";
            // A leading ',', ']' or ')' yields an empty operand without consuming anything, which
            // is how empty arguments arise. "F(1, , 2)" passes an empty middle argument, and "F()"
            // passes one empty argument.
            if (scriptpart[0] == ',' || scriptpart[0] == ']' || scriptpart[0] == ')')
            {
                // just ignore invalid start locations
            }
            else if (scriptpart[0] == '"')
            {
                // Inside a literal, a doubled quote stands for one quote character. For the script
                // text "a""b" & x, the pair becomes the marker and the next lone quote closes the
                // literal. The result is a"b, and scriptpart is left as & x.
                scriptpart = scriptpart.Remove(0, 1);
                pos = scriptpart.IndexOf('"');
                while (pos >= 0 && pos == scriptpart.IndexOf("\"" + "\""))
                {
                    scriptpart = scriptpart.Insert(pos, rSQuot);
                    scriptpart = scriptpart.Remove(pos + rSQuot.Length, 2);
                    pos = scriptpart.IndexOf("\"");
                }
                // If no closing quote appears anywhere in the rest of the text, this throws.
                if (pos == -1)
                {
                    throw new Exception("Unterminated string literal (\" missing)");
                }
                else
                {
                    result = scriptpart.Substring(0, pos).Replace(rSQuot, "\"");
                    scriptpart = scriptpart.Remove(0, pos + 1).Trim();
                }
            }
            else if (scriptpart[0] == '(')
            {
                // Bracket functions handled like this!
                Log("(");
                // An opening bracket starts a nested expression, evaluated by ScriptLoop in
                // Bracket mode, which also consumes the matching ')'. This is what makes "(1 + 2)
                // * 3" give 9, since ScriptLoop itself has no precedence.
                scriptpart = scriptpart.Remove(0, 1);
                result = this.ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.Bracket);
                scriptpart = scriptpart.Trim();
            }
            else if (scriptpart[0] == '%')
            {
                // Reads the variable name up to the next ',', space or ')', and also ']' when
                // inside a field-path index. The collected delimiter can only be one of those
                // characters or empty, and each outcome below ends the loop on its first pass. A
                // quote inside the name throws. An empty name, as in "% + 1", throws "Expected a
                // Variable Name".
                scriptpart = scriptpart.Remove(0, 1);
                done = false;
                result = "";
                do
                {
                    if (paramType_ == TScriptParamType.FieldPath)
                    {
                        islandName = this.GetUntilDelimiter(scriptpart, @", )]", true, ref endMarkerFoundSpare);
                    }
                    else
                    {
                        islandName = this.GetUntilDelimiter(scriptpart, @", )", true, ref endMarkerFoundSpare);
                    }
                    if (string.IsNullOrEmpty(islandName) && string.IsNullOrEmpty(result))
                    {
                        throw new Exception("Expected a Variable Name");
                    }
                    else if (string.IsNullOrEmpty(islandName))
                    {
                        done = true;
                    }
                    else if (endMarkerFoundSpare == " " || string.IsNullOrEmpty(endMarkerFoundSpare))
                    {
                        result += islandName;
                        // A space terminator is eaten along with the name, so "a + 1" leaves "+
                        // 1".
                        scriptpart = scriptpart.Remove(0, islandName.Length + endMarkerFoundSpare.Length);
                        scriptpart = scriptpart.TrimStart();
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "," || endMarkerFoundSpare == ")")
                    {
                        result += islandName;
                        // ',' and ')' are left in place so ScriptLoop can consume them as stop
                        // markers.
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "]")
                    {
                        // ']' only ends a name in FieldPath mode and is likewise left for
                        // ScriptLoop's FieldPath stop.
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                        done = true;
                    }
                } while (!done);
                // The name goes through HandleVariable, so a built-in name wins over a stored
                // global of the same name, and an unknown name reads as empty.
                result = this.HandleVariable(result);
            }
            else if (scriptpart[0] == '_')
            {
                // _ locals are parsed exactly like % globals. Only the lookup differs: it goes
                // through HandleLocalVariable.
                scriptpart = scriptpart.Remove(0, 1);
                done = false;
                result = "";
                do
                {
                    if (paramType_ == TScriptParamType.FieldPath)
                    {
                        islandName = this.GetUntilDelimiter(scriptpart, @", )]", true, ref endMarkerFoundSpare);
                    }
                    else
                    {
                        islandName = this.GetUntilDelimiter(scriptpart, @", )", true, ref endMarkerFoundSpare);
                    }
                    if (string.IsNullOrEmpty(islandName) && string.IsNullOrEmpty(result))
                    {
                        throw new Exception("Expected a Local Variable Name");
                    }
                    else if (string.IsNullOrEmpty(islandName))
                    {
                        done = true;
                    }
                    else if (endMarkerFoundSpare == " " || string.IsNullOrEmpty(endMarkerFoundSpare))
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length + endMarkerFoundSpare.Length);
                        scriptpart = scriptpart.TrimStart();
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "," || endMarkerFoundSpare == ")")
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "]")
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                        done = true;
                    }
                } while (!done);
                result = this.HandleLocalVariable(result);
            }
            else if (scriptpart[0] == '*')
            {
                // A field path is read in segments split at '['. Example: "*Orders[%i].Total + 1"
                // with %i holding "2" first reads "Orders" and evaluates the index to "2". It then
                // reads ".Total" up to the space, passes "Orders[2].Total" to HandleField, and
                // leaves "+ 1".
                scriptpart = scriptpart.Remove(0, 1);
                done = false;
                result = "";
                do
                {
                    islandName = this.GetUntilDelimiter(scriptpart, @"[, )", true, ref endMarkerFoundSpare);
                    if (string.IsNullOrEmpty(islandName) && string.IsNullOrEmpty(result))
                    {
                        throw new Exception("Expected a field path");
                    }
                    else if (string.IsNullOrEmpty(islandName))
                    {
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "[")
                    {
                        // The '[' is removed and copied into the path. ScriptLoop in FieldPath
                        // mode then evaluates the index, so "[%i + 1]" works as well as "[3]", and
                        // it consumes the closing ']' before the next segment is read.
                        result = result + islandName + "[";
                        scriptpart = scriptpart.Remove(0, islandName.Length + 1);
                        scriptpart = scriptpart.TrimStart();
                        result += this.ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.FieldPath);
                        result += "]";
                    }
                    else if (endMarkerFoundSpare == " " || string.IsNullOrEmpty(endMarkerFoundSpare))
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length + endMarkerFoundSpare.Length);
                        scriptpart = scriptpart.TrimStart();
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "," || endMarkerFoundSpare == ")")
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                        done = true;
                    }
                } while (!done);
                // The base HandleField throws, so * paths only work in a derived class that
                // overrides it.
                result = this.HandleField(result);
            }
            else if (scriptpart[0] == '~')
            {
                // ~ temp fields use the same segment-and-index parsing as * fields and resolve
                // through HandleTempField.
                scriptpart = scriptpart.Remove(0, 1);
                done = false;
                result = "";
                do
                {
                    islandName = this.GetUntilDelimiter(scriptpart, @"[, )", true, ref endMarkerFoundSpare);
                    if (string.IsNullOrEmpty(islandName) && string.IsNullOrEmpty(result))
                    {
                        throw new Exception("Expected a temp field path");
                    }
                    else if (string.IsNullOrEmpty(islandName))
                    {
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "[")
                    {
                        result = result + islandName + "[";
                        scriptpart = scriptpart.Remove(0, islandName.Length + 1);
                        scriptpart = scriptpart.TrimStart();
                        result += this.ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.FieldPath);
                        result += "]";
                    }
                    else if (endMarkerFoundSpare == " " || string.IsNullOrEmpty(endMarkerFoundSpare))
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length + endMarkerFoundSpare.Length);
                        scriptpart = scriptpart.TrimStart();
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "," || endMarkerFoundSpare == ")")
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                        done = true;
                    }
                } while (!done);
                result = this.HandleTempField(result);
            }
            else if (scriptpart[0] == '#')
            {
                // # instance paths are parsed the same way again and resolve through
                // HandleFieldInstance.
                scriptpart = scriptpart.Remove(0, 1);
                done = false;
                result = "";
                do
                {
                    islandName = this.GetUntilDelimiter(scriptpart, @"[, )", true, ref endMarkerFoundSpare);
                    if (string.IsNullOrEmpty(islandName) && string.IsNullOrEmpty(result))
                    {
                        throw new Exception("Expected a field instance path");
                    }
                    else if (string.IsNullOrEmpty(islandName))
                    {
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "[")
                    {
                        result = result + islandName + "[";
                        scriptpart = scriptpart.Remove(0, islandName.Length + 1);
                        scriptpart = scriptpart.TrimStart();
                        result += this.ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.FieldPath);
                        result += "]";
                    }
                    else if (endMarkerFoundSpare == " " || string.IsNullOrEmpty(endMarkerFoundSpare))
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length + endMarkerFoundSpare.Length);
                        scriptpart = scriptpart.TrimStart();
                        done = true;
                    }
                    else if (endMarkerFoundSpare == "," || endMarkerFoundSpare == ")")
                    {
                        result += islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                        done = true;
                    }
                } while (!done);
                result = this.HandleFieldInstance(result);
            }
            else
            {
                // Reads a word up to '(', space, ',', ')' or ']'. A '(' makes the word a function
                // name. Otherwise the word is accepted as a value only when its terminator is
                // allowed in the current mode, or, for a space or end of text, when IsNumeric
                // accepts it. A word that fails all of these leaves result empty and scriptpart
                // unchanged.
                List<string> paramlist = new List<string>();
                try
                {
                    islandName = this.GetUntilDelimiter(scriptpart, @"( ,)]", true, ref endMarkerFoundSpare);
                    if (string.IsNullOrEmpty(islandName))
                    {
                        throw new Exception("Expected a value or function");
                    }
                    else if (endMarkerFoundSpare == "(")
                    {
                        try
                        {
                            Log("STARTING FUNCTION \"" + islandName + "\"");
                            scriptpart = scriptpart.Remove(0, islandName.Length + endMarkerFoundSpare.Length);
                            scriptpart = scriptpart.TrimStart();
                            // Seeded with a value other than ')' so the loop runs at least once.
                            // Each ScriptLoop call in FunctionParameter mode reads one argument
                            // and reports whether it stopped on ',' or ')', and the loop ends at
                            // ')'. All arguments, including nested calls, are evaluated left to
                            // right before the function runs.
                            unusedStop = "undefined";
                            while (!string.IsNullOrEmpty(scriptpart) && unusedStop != ")")
                            {
                                paramlist.Add(this.ScriptLoop(ref scriptpart, ref unusedStop, TScriptParamType.FunctionParameter));
                                Log("PARAMETER (,) \"" + paramlist[paramlist.Count - 1] + "\"");
                            }
                        }
                        catch (Exception ex2)
                        {
                            // Parse errors inside the argument list are rethrown as
                            // EFormattedScriptException, naming the function and the arguments
                            // read so far. Each nesting level catches and wraps again, so an error
                            // deep inside nested calls carries one prefix per level.
                            string errMsg = "";
                            if (paramlist.Count > 0)
                            {
                                errMsg = string.Format("(added {0} parameters: (  {1}  )", paramlist.Count, string.Join(",", paramlist));
                            }
                            errMsg = string.Format("Error in function \"{0}\" : {1} \r\n{2}", islandName, errMsg, ex2.Message);
                            Log(errMsg);
                            throw new EFormattedScriptException(errMsg);
                        }
                        try
                        {
                            // HandleFunction is virtual, so a derived class can add functions.
                            // Failures while running it are wrapped the same way, together with
                            // the argument list.
                            result = this.HandleFunction(islandName, ref paramlist);
                        }
                        catch (Exception ex3)
                        {
                            string errMsg = "";
                            if (paramlist.Count > 0)
                            {
                                errMsg = string.Format("({0} parameters: (  {1}  )", paramlist.Count, string.Join(",", paramlist));
                            }
                            errMsg = string.Format("Error running function \"{0}\" : {1}\r\n{2}", islandName, errMsg, ex3.Message);
                            Log(errMsg);
                            throw new EFormattedScriptException(errMsg);
                        }
                    }
                    else if (endMarkerFoundSpare == "," && paramType_ != TScriptParamType.FunctionParameter)
                    {
                        throw new Exception(@"comma found but was not expecting a parameter");
                    }
                    else if (endMarkerFoundSpare == ",")
                    {
                        result = islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                    }
                    else if (endMarkerFoundSpare == ")" && paramType_ != TScriptParamType.Bracket && paramType_ != TScriptParamType.FunctionParameter)
                    {
                        // A word ending at ')' is only legal inside brackets or an argument list;
                        // "SET %a = 1)" throws here.
                        throw new Exception(@"close bracket found but was not expecting it");
                    }
                    else if (endMarkerFoundSpare == ")")
                    {
                        result = islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                    }
                    else if (endMarkerFoundSpare == "]" && paramType_ != TScriptParamType.FieldPath)
                    {
                        // A word ending at ']' is only legal inside a field-path index such as the
                        // 3 in "*Items[3]".
                        throw new Exception(@"path/field ""]"" bracket found, but was not expecting it");
                    }
                    else if (endMarkerFoundSpare == "]")
                    {
                        result = islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                    }
                    else if (this.IsNumeric(islandName))
                    {
                        result = islandName;
                        scriptpart = scriptpart.Remove(0, islandName.Length);
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                    throw;
                }
                finally
                {
                    // finally also runs on success, emptying the argument list after
                    // HandleFunction has used it.
                    paramlist.Clear();
                    paramlist = null;
                }
            }
            return result;
        }
        /// <summary>
        /// Evaluates a chain of the form "operand operator operand ..." strictly left to right,
        /// with no precedence, so "1 + 2 * 3" gives "9" (first 1+2=3, then 3*3). ScriptPortion sets
        /// where the chain ends: Bracket stops at ')', FunctionParameter at ')' or ',', and
        /// FieldPath at ']'. Each consumes that character and reports it in StoppedOn. None runs to
        /// the end of the text.
        /// </summary>
        protected string ScriptLoop(ref string scriptpart, ref string StoppedOn, TScriptParamType ScriptPortion)
        {
            string result = "";
            string currentValue = "";
            string newValue = "";
            string op = "";
            int numValues = 0;
            bool done = false;
            StoppedOn = "";
            scriptpart = scriptpart.Trim();
            while (!done)
            {
                // Each pass reads one operand. The first becomes the running value, and each later
                // one is combined with it using the operator read at the end of the previous pass.
                newValue = this.GetParameter(ref scriptpart, ScriptPortion);
                numValues++;
                if (numValues > 1)
                {
                    if (op == "&")
                    {
                        // '&' joins the two values as text, so A & 1 gives A1.
                        currentValue = currentValue + newValue;
                    }
                    else if (op == "+")
                    {
                        try
                        {
                            // Arithmetic treats an empty operand as 0 and converts both sides with
                            // Convert.ToDecimal, which follows the current culture's number
                            // format. The result goes back to text, so "2.50" + "1" gives "3.50",
                            // because decimal keeps the scale. Text that is not a number throws a
                            // "Maths ... failed" error naming both values.
                            currentValue = Convert.ToString(Convert.ToDecimal(string.IsNullOrEmpty(currentValue) ? "0" : currentValue) + Convert.ToDecimal(string.IsNullOrEmpty(newValue) ? "0" : newValue));
                        }
                        catch (Exception ex1)
                        {
                            throw new Exception(string.Format("Maths \"{0}\" + \"{1}\" failed\r\n{2}", currentValue, newValue, ex1.Message));
                        }
                    }
                    else if (op == "-")
                    {
                        try
                        {
                            currentValue = Convert.ToString(Convert.ToDecimal(string.IsNullOrEmpty(currentValue) ? "0" : currentValue) - Convert.ToDecimal(string.IsNullOrEmpty(newValue) ? "0" : newValue));
                        }
                        catch (Exception ex1)
                        {
                            throw new Exception(string.Format("Maths \"{0}\" - \"{1}\" failed\r\n{2}", currentValue, newValue, ex1.Message));
                        }
                    }
                    else if (op == "*")
                    {
                        try
                        {
                            currentValue = Convert.ToString(Convert.ToDecimal(string.IsNullOrEmpty(currentValue) ? "0" : currentValue) * Convert.ToDecimal(string.IsNullOrEmpty(newValue) ? "0" : newValue));
                        }
                        catch (Exception ex1)
                        {
                            throw new Exception(string.Format("Maths \"{0}\" * \"{1}\" failed\r\n{2}", currentValue, newValue, ex1.Message));
                        }
                    }
                    else if (op == "/")
                    {
                        try
                        {
                            // An empty or zero divisor makes the decimal division throw, and that
                            // is reported as a "Maths ... / ... failed" error; 10 / 4 gives 2.5.
                            currentValue = Convert.ToString(Convert.ToDecimal(string.IsNullOrEmpty(currentValue) ? "0" : currentValue) / Convert.ToDecimal(string.IsNullOrEmpty(newValue) ? "0" : newValue));
                        }
                        catch (Exception ex1)
                        {
                            throw new Exception(string.Format("Maths \"{0}\" / \"{1}\" failed\r\n{2}", currentValue, newValue, ex1.Message));
                        }
                    }
                    else if (op == "<")
                    {
                        try
                        {
                            // Ordering compares as numbers when both sides convert to decimal, so
                            // "10" < "9" is false. If either side fails to convert, such as an
                            // empty value or "apple", it falls back to a culture-aware text
                            // comparison. For < and > that fallback ignores case, so "apple" <
                            // "Banana" is true.
                            if (Convert.ToDecimal(currentValue) < Convert.ToDecimal(newValue))
                            {
                                currentValue = "true";
                            }
                            else
                            {
                                currentValue = "false";
                            }
                        }
                        catch (Exception ex2)
                        {
                            try
                            {
                                if (String.Compare(currentValue, newValue, StringComparison.CurrentCultureIgnoreCase) < 0)
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                            catch (Exception ex1)
                            {
                                throw new Exception(string.Format("Compare \"{0}\" < \"{1}\" failed\r\n{2}", currentValue, newValue, ex1.Message + " (" + ex2.Message + ")"));
                            }
                        }
                    }
                    else if (op == ">")
                    {
                        try
                        {
                            if (Convert.ToDecimal(currentValue) > Convert.ToDecimal(newValue))
                            {
                                currentValue = "true";
                            }
                            else
                            {
                                currentValue = "false";
                            }
                        }
                        catch (Exception ex2)
                        {
                            try
                            {
                                if (String.Compare(currentValue, newValue, StringComparison.CurrentCultureIgnoreCase) > 0)
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                            catch (Exception ex1)
                            {
                                throw new Exception(string.Format("Compare \"{0}\" > \"{1}\" failed\r\n{2} {", currentValue, newValue, ex1.Message + " (" + ex2.Message + ")"));
                            }
                        }
                    }
                    else if (op == "<=")
                    {
                        try
                        {
                            // <= and >= use the same numbers-first rule, but their text fallback
                            // is case-sensitive, so mixed-case text can order differently than
                            // with < and >.
                            if (Convert.ToDecimal(currentValue) <= Convert.ToDecimal(newValue))
                            {
                                currentValue = "true";
                            }
                            else
                            {
                                currentValue = "false";
                            }
                        }
                        catch (Exception ex2)
                        {
                            try
                            {
                                if (String.Compare(currentValue, newValue, StringComparison.CurrentCulture) <= 0)
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                            catch (Exception ex1)
                            {
                                throw new Exception(string.Format("Compare \"{0}\" <= \"{1}\" failed\r\n{2}", currentValue, newValue, ex1.Message + " (" + ex2.Message + ")"));
                            }
                        }
                    }
                    else if (op == ">=")
                    {
                        try
                        {
                            if (Convert.ToDecimal(currentValue) >= Convert.ToDecimal(newValue))
                            {
                                currentValue = "true";
                            }
                            else
                            {
                                currentValue = "false";
                            }
                        }
                        catch (Exception ex2)
                        {
                            try
                            {
                                if (String.Compare(currentValue, newValue, StringComparison.CurrentCulture) >= 0)
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                            catch (Exception ex1)
                            {
                                throw new Exception(string.Format("Compare \"{0}\" >= \"{1}\" failed\r\n{2}", currentValue, newValue, ex1.Message + " (" + ex2.Message + ")"));
                            }
                        }
                    }
                    else if (op == "<>" || op == "!=")
                    {
                        try
                        {
                            // When TCoreRoutines.IsBool accepts both sides, they are compared as
                            // booleans. Otherwise they are compared as text ignoring case, with no
                            // numeric conversion, so "abc" <> "ABC" gives false.
                            if (TCoreRoutines.IsBool(currentValue) && TCoreRoutines.IsBool(newValue))
                            {
                                if (TCoreRoutines.AsBool(currentValue) != TCoreRoutines.AsBool(newValue))
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                            else
                            {
                                if (String.Compare(currentValue, newValue, StringComparison.CurrentCultureIgnoreCase) == 0)
                                {
                                    currentValue = "false";
                                }
                                else
                                {
                                    currentValue = "true";
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            throw new Exception(string.Format("\"{0}\" {1} \"{2}\" failed\r\n{3}", currentValue, op, newValue, ex1.Message));
                        }

                    }
                    else if (op == "=" || op == "==")
                    {
                        try
                        {
                            // Equality follows the same two-step rule: a boolean comparison when
                            // both sides are boolean text, otherwise a text comparison that
                            // ignores case, so "abc" = "ABC" gives true.
                            if (TCoreRoutines.IsBool(currentValue) && TCoreRoutines.IsBool(newValue))
                            {
                                if (TCoreRoutines.AsBool(currentValue) == TCoreRoutines.AsBool(newValue))
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                            else
                            {
                                if (String.Compare(currentValue, newValue, StringComparison.CurrentCultureIgnoreCase) == 0)
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            throw new Exception(string.Format("\"{0}\" {1} \"{2}\" failed\r\n{3}", currentValue, op, newValue, ex1.Message));
                        }

                    }
                    else if (op == "AND")
                    {
                        // AND requires both sides to be boolean text and otherwise throws, naming
                        // the side that failed. The result is the text "true" or "false".
                        if (TCoreRoutines.IsBool(currentValue))
                        {
                            if (TCoreRoutines.IsBool(newValue))
                            {
                                if (TCoreRoutines.AsBool(currentValue) && TCoreRoutines.AsBool(newValue))
                                {
                                    currentValue = "true";
                                }
                                else
                                {
                                    currentValue = "false";
                                }
                            }
                            else
                            {
                                throw new Exception("Value 2 is not a true/false comparison for \"AND\" : \"" + newValue + "\"");
                            }
                        }
                        else
                        {
                            throw new Exception("Value 1 is not a true/false comparison for \"AND\" : \"" + currentValue + "\"");
                        }

                    }
                    else if (op == "OR")
                    {
                        // Once the left side is true, OR accepts any right side, so "true OR abc"
                        // gives "true". It throws if the left side is not boolean, or if the left
                        // side is false and the right side is not boolean.
                        if (TCoreRoutines.IsBool(currentValue))
                        {
                            if (TCoreRoutines.AsBool(currentValue))
                            {
                                currentValue = "true";
                            }
                            else
                            {
                                if (TCoreRoutines.IsBool(newValue))
                                {
                                    if (TCoreRoutines.AsBool(newValue))
                                    {
                                        currentValue = "true";
                                    }
                                    else
                                    {
                                        currentValue = "false";
                                    }
                                }
                                else
                                {
                                    throw new Exception("Value 2 is not a true/false comparison for \"OR\" : \"" + newValue + "\"");
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("Value 1 is not a true/false comparison for \"OR\" : \"" + currentValue + "\"");
                        }

                    }
                    else
                    {
                        // Any other word in operator position throws, including a misspelling such
                        // as ANDD.
                        throw new Exception("Unknown Operator \"" + op + "\"");
                    }
                }
                else
                {
                    currentValue = newValue;
                }
                // Trimming drops the whitespace a space-terminated operand leaves behind, so the
                // checks below can look at scriptpart[0] directly.
                scriptpart = scriptpart.Trim();

                //   --->>> Bracket or else
                if ((ScriptPortion == TScriptParamType.Bracket || ScriptPortion == TScriptParamType.FunctionParameter) && !string.IsNullOrEmpty(scriptpart) && scriptpart[0] == ')')
                {
                    // This closing ')' belongs to the current Bracket or FunctionParameter level,
                    // so it is consumed here and reported through StoppedOn. For a function call,
                    // that tells GetParameter the argument list is complete.
                    Log(")");
                    StoppedOn = ")";
                    scriptpart = scriptpart.Remove(0, 1);
                    scriptpart = scriptpart.TrimStart();
                    done = true;
                }
                //   ---- or Function parameter list stopping charaters
                else if (ScriptPortion == TScriptParamType.FunctionParameter && !string.IsNullOrEmpty(scriptpart) && scriptpart[0] == ',')
                {
                    // In an argument list a ',' only ends the current argument. GetParameter keeps
                    // calling ScriptLoop until the stop is ')'.
                    Log(",");
                    StoppedOn = ",";
                    scriptpart = scriptpart.Remove(0, 1);
                    scriptpart = scriptpart.TrimStart();
                    done = true;
                }
                else if (ScriptPortion == TScriptParamType.FieldPath && !string.IsNullOrEmpty(scriptpart) && scriptpart[0] == ']')
                {
                    // Inside a field-path index, ']' ends the index. The caller appends its own
                    // ']' to the path.
                    Log("]");
                    StoppedOn = "]";
                    scriptpart = scriptpart.Remove(0, 1);
                    scriptpart = scriptpart.TrimStart();
                    done = true;
                }

                //   SIMPLE SUMS have no brackets:  set %p = ("Left(Trim("   Something   "), 4)" + " Else")
                //   SIMPLE EXPRESSION DOESN"T NEED BRACKETS: SET %rank = Length("Mosup 3") = 7
                else
                {
                    if (!string.IsNullOrEmpty(scriptpart))
                    {
                        // Any other text at this point must be an operator. GetOperator removes
                        // it, and the next pass reads the operand that follows.
                        op = this.GetOperator(ref scriptpart);
                        scriptpart = scriptpart.Trim();
                    }
                    // If no operator, and it's run out of scriptparts, we're done. Rely on previous 
                    if (string.IsNullOrEmpty(scriptpart))
                    {
                        // Running out of text is normal only in None mode, as for a whole SET
                        // expression. In the bracketed modes it means the closer never came, so
                        // "IF(%a = 1" throws "Close bracket missing".
                        if (ScriptPortion == TScriptParamType.Bracket)
                        {
                            throw new Exception("Close bracket missing i.e. )");
                        }
                        else if (ScriptPortion == TScriptParamType.FunctionParameter)
                        {
                            throw new Exception("Function Parameter list not complete");
                        }
                        else if (ScriptPortion == TScriptParamType.FieldPath)
                        {
                            throw new Exception("field path close bracket missing. i.e. ]");
                        }
                        else
                        {
                            done = true;
                        }
                    }
                }
            }
            result = currentValue;
            Log(string.Format("RESULT (from script loop) \"{0}\"  (stopped on \"{1}\")", result, StoppedOn));
            Log("");
            return result;
        }

        /// <summary>
        /// An operator is whatever runs from the start of scriptpart up to the first space, ')',
        /// ',' or ']', upper-cased so "and" works like AND. It must therefore be followed by one of
        /// those characters. "1 + 2" reads "+", but in "1 +" the operator finds no end marker and
        /// "No Operator found" is thrown.
        /// </summary>
        protected string GetOperator(ref string scriptpart)
        {
            scriptpart = scriptpart.Trim();
            string op = "";
            int i = 0;
            string endmarkers = @" ),]";

            while (string.IsNullOrEmpty(op) && i < scriptpart.Length)
            {
                if (endmarkers.IndexOf(scriptpart[i]) >= 0)
                {
                    // The operator is cut at the first end marker. Finding one at index 0 means
                    // there is no operator text at all, so that throws.
                    op = scriptpart.Substring(0, i);
                    if (string.IsNullOrEmpty(op))
                    {
                        throw new Exception("End Operator found without start");
                    }
                }
                else
                {
                    // Keep going
                    i++;
                }
            }
            if (!String.IsNullOrEmpty(op))
            {
                scriptpart = scriptpart.Remove(0, op.Length);
                scriptpart = scriptpart.TrimStart();
            }
            if (string.IsNullOrEmpty(op))
            {
                throw new Exception("No Operator found. e.g. \"+, - , *, /, OR, AND\"");
            }
            op = op.ToUpper();
            Log("OPERATOR \"" + op + "\"");
            return op;
        }

        /// <summary>
        /// Returns the characters before the first character that appears in Delims, and reports
        /// that character in delimfound. delimfound stays empty when the text ends first. The text
        /// itself is not changed, so callers remove the result plus the delimiter themselves. For
        /// example, "Total, 3" with ", )" returns "Total" and ','. With failonquote set, a '"' met
        /// before any delimiter throws.
        /// </summary>
        protected string GetUntilDelimiter(string FullText, string Delims, bool failonquote, ref string delimfound)
        {
            string result = "";
            delimfound = "";

            int i = 0;
            bool start = true;
            while (start && i < FullText.Length)
            {
                start = false; // must be satisfied on every loop
                if (failonquote && FullText[i] == '\"')
                {
                    throw new Exception(@"Quote found ("")");
                }
                else if (Delims.IndexOf(FullText[i]) == -1)
                {
                    // No delimiter found yet
                    result += FullText[i];
                    start = true;
                }
                else
                {
                    // Else it is a delimiter, and we found a delimiter
                    delimfound = FullText[i].ToString();
                }
                i++;
            }
            return result;
        }

        /// <summary>
        /// Resolves a * field path such as "Orders[2].Total" to its value. This base version
        /// throws, so scripts that use * paths need a derived class that overrides it.
        /// </summary>
        protected virtual string HandleField(string navPath_)
        {
            throw new Exception("HandleField needs to be overriden");
        }

        /// <summary>
        /// Resolves a ~ temp field path; this base version throws.
        /// </summary>
        protected virtual string HandleTempField(string navPath_)
        {
            throw new Exception("HandleTempField needs to be overriden");
        }

        /// <summary>
        /// Resolves a # instance path; this base version throws. No assignment form exists for #
        /// targets, because GetAssignee rejects them.
        /// </summary>
        protected virtual string HandleFieldInstance(string navPath_)
        {
            throw new Exception("HandleFieldInstance needs to be overriden");
        }

        /// <summary>
        /// Writes the value for SET *path. The path arrives without its sigil and with index
        /// variables already substituted. This base version throws.
        /// </summary>
        protected virtual void SetFieldValue(string navPathAndEncodedPropertyName_, string value)
        {
            throw new Exception("SetFieldValue needs to be overriden");
        }
        
        /// <summary>
        /// Temp-field counterpart of SetFieldValue, used for SET ~path; this base version throws.
        /// </summary>
        protected virtual void SetTempFieldValue(string navPathAndEncodedPropertyName_, string value)
        {
            throw new Exception("SetTempFieldValue needs to be overriden");
        }

        /// <summary>
        /// Resolves built-in names case-insensitively before any stored variable. nl, cr, lf, crlf
        /// and quotes give control or quote characters, and the date and time names format the
        /// clock. Month names from MMM and the '/' and ':' separators follow the current culture.
        /// Unknown names fall back to a GlobalVariableCache lookup but leave found false.
        /// </summary>
        protected virtual string HandleHardCodedVariable(string varname, out bool found)
        {
            string result = "";
            found = false;
            if (varname.ToLower() == "nl")
            {
                // nl follows Environment.NewLine, so it depends on the platform, while crlf is
                // always carriage return followed by line feed.
                result = Environment.NewLine;
                found = true;
            }
            else if (varname.ToLower() == "cr")
            {
                result = "\r";
                found = true;
            }
            else if (varname.ToLower() == "lf")
            {
                result = "\n";
                found = true;
            }
            else if (varname.ToLower() == "crlf")
            {
                result = "\r\n";
                found = true;
            }
            else if (varname.ToLower() == "quotes")
            {
                result = "\"";
                found = true;
            }
            else if ((varname.ToLower() == "date"))
            {
                // Each date and time name reads the clock at the moment of lookup, so two uses on
                // one line can differ in their milliseconds.
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd-MMM-yyyy");
                found = true;
            }
            else if ((varname.ToLower() == "dateddmmmyyyy"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd-MMM-yyyy");
                found = true;
            }
            else if ((varname.ToLower() == "dateddmmyyyy"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd/MM/yyyy");
                found = true;
            }
            else if ((varname.ToLower() == "datemmddyyyy"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("MM-dd-yyyy");
                found = true;
            }
            else if ((varname.ToLower() == "time"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("HH:mm:ss.fff");
                found = true;
            }
            else if ((varname.ToLower() == "timehhmm") || (varname.ToLower() == "timehhnn"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("HH:mm");
                found = true;
            }
            else if ((varname.ToLower() == "timehhmmss") || (varname.ToLower() == "timehhnnss"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("HH:mm:ss");
                found = true;
            }
            else if ((varname.ToLower() == "timehhmmsszzz") || (varname.ToLower() == "timehhnnsszzz"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("HH:mm:ss.fff");
                found = true;
            }
            else if ((varname.ToLower() == "datetime"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd-MMM-yyyy HH:mm:ss.fff");
                found = true;
            }
            else if ((varname.ToLower() == "datetimeddmmyyyyhhmm") || (varname.ToLower() == "datetimeddmmyyyyhhnn"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd/MM/yyyy HH:mm");
                found = true;
            }
            else if ((varname.ToLower() == "datetimeddmmyyyyhhmmss") || (varname.ToLower() == "datetimeddmmyyyyhhnnss"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd/MM/yyyy HH:mm:ss");
                found = true;
            }
            else if ((varname.ToLower() == "datetimeddmmmyyyyhhmmsszzz") || (varname.ToLower() == "datetimeddmmmyyyyhhnnsszzz"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd-MMM-yyyy HH:mm:ss.fff");
                found = true;
            }
            else if ((varname.ToLower() == "datetimenumber"))
            {
                DateTime unixDate = DateTime.Now;
                // datetimenumber packs year down to milliseconds into one string of digits, so
                // later times sort after earlier ones whether compared as text or as numbers.
                result = unixDate.ToString("yyyyMMddHHmmssfff");
                found = true;
            }
            else if ((varname.ToLower() == "datetimenumbernomilli"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("yyyyMMddHHmmss");
                found = true;
            }
            else if ((varname.ToLower() == "sqldatetime"))
            {
                DateTime unixDate = DateTime.Now;
                // sqldatetime is local time in ISO 8601 shape with no fraction or zone.
                // sqlutcdatetime below has the same shape in UTC.
                result = unixDate.ToString("yyyy-MM-dd'T'HH:mm:ss");
                found = true;
            }
            else if ((varname.ToLower() == "now"))
            {
                DateTime unixDate = DateTime.Now;
                result = unixDate.ToString("dd-MMM-yyyy HH:mm:ss.fff");
                found = true;
            }
            else if ((varname.ToLower() == "utcnow"))
            {
                // utcnow and utcticks take local time and convert it with ToUniversalTime, while
                // sqlutcdatetime reads DateTime.UtcNow directly.
                DateTime unixDate = DateTime.Now;
                unixDate = unixDate.ToUniversalTime();
                result = unixDate.ToString("dd-MMM-yyyy HH:mm:ss.fff");
                found = true;
            }
            else if ((varname.ToLower() == "ticks"))
            {
                DateTime unixDate = DateTime.Now;
                // ticks counts 100-nanosecond intervals from the start of DateTime's range, on
                // local time.
                result = Convert.ToString(unixDate.Ticks);
                found = true;
            }
            else if ((varname.ToLower() == "utcticks"))
            {
                DateTime unixDate = DateTime.Now;
                unixDate = unixDate.ToUniversalTime();
                result = Convert.ToString(unixDate.Ticks);
                found = true;
            }
            else if ((varname.ToLower() == "sqlutcdatetime"))
            {
                DateTime unixDate = DateTime.UtcNow;
                result = unixDate.ToString("yyyy-MM-dd'T'HH:mm:ss");
                found = true;
            }
            else
            {
                // For a name that is not built in, the global value is returned but found stays
                // false. HandleVariable therefore repeats the same lookup, and HandleLocalVariable
                // replaces the value with a local one.
                if (!GlobalVariableCache.TryGetValue(varname.ToUpper(), out result))
                {
                    result = "";
                }
            }
            return result;
        }
        
        /// <summary>
        /// Reads a % variable: built-in names first, then the global dictionary under the
        /// upper-cased name. An unknown name yields the empty string rather than an error, so a
        /// misspelled name reads as empty.
        /// </summary>
        protected virtual string HandleVariable(string varname)
        {
            string result = "";
            bool found = false;
            result = HandleHardCodedVariable(varname, out found);
            if(!found)
            {
                if (!GlobalVariableCache.TryGetValue(varname.ToUpper(), out result))
                {
                    result = "";
                }
            }
            return result;
        }

        /// <summary>
        /// Reads an _ variable the same way, but from LocalOnlyVariables. Built-ins such as _nl
        /// also work. For a name that is not built in, the global value HandleHardCodedVariable
        /// found is discarded in favour of the local lookup.
        /// </summary>
        protected virtual string HandleLocalVariable(string varname)
        {
            string result = "";
            bool found = false;
            result = HandleHardCodedVariable(varname, out found);
            if (!found)
            {
                if (!LocalOnlyVariables.TryGetValue(varname.ToUpper(), out result))
                {
                    result = "";
                }
            }
            return result;
        }
        
        /// <summary>
        /// Trace hook called throughout parsing with commands, operands, results and error texts.
        /// It is empty here; a derived class overrides it to capture the trace.
        /// </summary>
        protected virtual void Log(string s) { }

        /// <summary>
        /// Throws when the argument count falls outside min_ to max_ inclusive, adding the usage
        /// hint on a new line when one is given. Because "F()" produces one empty argument, a
        /// minimum of 1 is met even by an empty call.
        /// </summary>
        protected void Chk(string cmd, int min_, int max_, ref List<string> params_, string errmsgsuffix = "")
        {
            if (params_.Count < min_)
            {
                throw new Exception("Script Function \"" + cmd + "\" does not have enough parameters." + (string.IsNullOrEmpty(errmsgsuffix) ? "" : "\r\n"+ errmsgsuffix));
            }
            if(params_.Count > max_)
            {
                throw new Exception("Script Function \"" + cmd + "\" has too many parameters." + (string.IsNullOrEmpty(errmsgsuffix) ? "" : "\r\n" + errmsgsuffix));
            }
        }

        /// <summary>
        /// Runs a built-in function on arguments that are already evaluated, matching the name
        /// case-insensitively and returning the result as text. An unknown name falls through every
        /// branch and returns the empty string instead of throwing. GetParameter wraps any
        /// exception thrown here with the function name and its arguments.
        /// </summary>
        protected virtual string HandleFunction(string cmd, ref List<string> params_)
        {
            string cmdup = cmd.ToUpper();
            string result = "";
            string delim = "";
            int i = 0;

            // Variable("NOW") reads a global or built-in by a name computed at run time, which the
            // %name form cannot do.
            if ((cmdup == ("VARIABLE")) || (cmdup == "GETVARIABLE") || (cmdup == "GETVAR"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Variable( \"NOW\" )");
                result = HandleVariable(params_[0]);
            }
            else if ((cmdup == ("SETVARIABLE")) || (cmdup == "SETVAR"))
            {
                Chk(cmd, 2, 2, ref params_, "Usage: SetVariable( \"TempValue\", \"1.125\" )");
                // Mirrors SET %name: an empty value deletes the key, otherwise the value is stored
                // under the upper-cased name. The call itself evaluates to "true", so it can sit
                // inside an expression.
                if (string.IsNullOrEmpty(params_[1]))
                {
                    if (GlobalVariableCache.ContainsKey(params_[0].ToUpper()))
                    {
                        GlobalVariableCache.Remove(params_[0].ToUpper());
                    }
                }
                else
                {
                    GlobalVariableCache[params_[0].ToUpper()] = params_[1];
                }
                result = "true";
            }
            else if ((cmdup == "UPPERCASE"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Uppercase( Value )");
                result = params_[0].ToUpper();
            }
            else if ((cmdup == "LOWERCASE"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Lowercase( Value )");
                result = params_[0].ToLower();
            }
            else if ((cmdup == "TRIM"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Trim( Value )");
                result = params_[0].Trim();
            }
            else if ((cmdup == "CONCAT"))
            {
                // Joins the second and later arguments using the first as the delimiter, skipping
                // empty values without leaving a doubled delimiter. Concat(", ", "", "b", "", "c")
                // gives "b, c": the result starts empty, takes "b", skips the empty one, then
                // appends ", c". Up to 100 values are accepted after the delimiter.
                Chk(cmd, 3, 101, ref params_, "Usage: Concat( Delimiter, Value1, Value2, ... Value[n] )");
                delim = params_[0];
                result = params_[1];
                i = 2;
                while (i < params_.Count)
                {
                    if (!string.IsNullOrEmpty(params_[i]))
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            result = result + delim + params_[i];
                        }
                        else
                        {
                            result = params_[i];
                        }
                    }
                    i = i + 1;
                }
            }
            else if ((cmdup == "LEFTPAD") || (cmdup == "PADLEFT"))
            {
                Chk(cmd, 2, 3, ref params_, "Usage: LeftPad( Value, Length {, padwith )  e.g. (\"123\", \"5\", \"0\")");
                // Length goes through Convert.ToInt32. Only the first character of a third
                // argument is used as padding, and spaces are used when there is none.
                // LeftPad("123", 5, "0") gives "00123", and a value already at or past the length
                // is returned unchanged.
                if (params_.Count == 2)
                {
                    result = params_[0].PadLeft(Convert.ToInt32(params_[1]));
                }
                else
                {
                    result = params_[0].PadLeft(Convert.ToInt32(params_[1]), params_[2][0]);
                }
            }
            else if ((cmdup == "RIGHTPAD") || (cmdup == "PADRIGHT"))
            {
                // Same rules as LeftPad, padding on the right instead, so RightPad("123", 5, "0")
                // gives "12300".
                Chk(cmd, 2, 3, ref params_, "Usage: RightPad( Value, Length {, padwith )  e.g. (\"123\", \"5\", \"0\")");
                if (params_.Count == 2)
                {
                    result = params_[0].PadRight(Convert.ToInt32(params_[1]));
                }
                else
                {
                    result = params_[0].PadRight(Convert.ToInt32(params_[1]), params_[2][0]);
                }
            }
            else if ((cmdup == "LENGTH"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Length( Value )");
                // Counts the UTF-16 characters of the evaluated text.
                result = Convert.ToString(params_[0].Length);

            }
            else if ((cmdup == "IF"))
            {
                // All three arguments are evaluated before If runs, so calls in both branches
                // execute. If(1 < 2, SetVar("A", 1), SetVar("B", 2)) sets both A and B; only the
                // returned text depends on the condition.
                Chk(cmd, 3, 3, ref params_, "Usage: If( Comparison, ValueIfTrue, ValueIfFalse)  e.g. (1 < 2, \"Less than\", \"Greater or equal\")");
                if (TCoreRoutines.AsBool(params_[0]))
                {
                    result = params_[1];
                }
                else
                {
                    result = params_[2];
                }
            }
            else if ((cmdup == ("SUBSTRING")))
            {
                Chk(cmd, 3, 3, ref params_, "Usage: Substring( Value, StartPos_0Based, Length) e.g. (\"ABCde\", 0, 3)");
                try
                {
                    // Start is zero-based, so Substring("ABCde", 1, 3) gives "BCd". A start or
                    // length that runs past the text throws, and the usage text is put in front of
                    // the message.
                    result = params_[0].Substring(Convert.ToInt32(params_[1]), Convert.ToInt32(params_[2]));
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Substring( Value, StartPos_0Based, Length) e.g. (\"ABCde\", 0, 3)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "LEFT$") || (cmdup == "LEFTSTRING")) // Because people are expecting MID$(), Left$() functions in script for computations
            {
                Chk(cmd, 2, 2, ref params_, "Usage: Left$( Value, Length) e.g. (\"ABCde\", 3)");
                try
                {
                    // Unlike Substring, a length past the end is clamped, so Left$("ab", 5) gives
                    // "ab". A negative length still throws.
                    int lenn = Math.Min(Convert.ToInt32(params_[1]), params_[0].Length);
                    result = params_[0].Substring(0, lenn);
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Left$( Value, Length) e.g. (\"ABCde\", 3)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "RIGHT$") || (cmdup == "RIGHTSTRING")) // Because people are expecting MID$(), Right$() functions in script for computations
            {
                Chk(cmd, 2, 2, ref params_, "Usage: Right$( Value, Length) e.g. (\"abCDE\", 3)");
                try
                {
                    // The start index is the text length minus the count, floored at 0. For
                    // "abCDE" and 3 it is 2, giving "CDE". For "ab" and 5 it would be -3, so the
                    // whole "ab" is returned.
                    i = params_[0].Length - Convert.ToInt32(params_[1]);
                    if (i < 0)
                    {
                        i = 0;
                    }
                    result = params_[0].Substring(i);
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Right$( Value, Length) e.g. (\"abCDE\", 3)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "REMOVE") || (cmdup == "DELETETEXT"))
            {
                Chk(cmd, 3, 3, ref params_, "Usage: DeleteText( Value, StartPos_0Based, Length) e.g. (\"ABCde\", 3, 2)");
                try
                {
                    // Removes Length characters from a zero-based start, so ("ABCde", 3, 2) gives
                    // "ABC". Out-of-range values throw with the usage text.
                    result = params_[0].Remove(Convert.ToInt32(params_[1]), Convert.ToInt32(params_[2]));
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: DeleteText( Value, StartPos_0Based, Length) e.g. (\"ABCde\", 3, 2)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "DELIM") || (cmdup == "NEXTDELIM") || (cmdup == "ONEDELIM"))
            {
                // Moves the text before the first delimiter into the global variable named by the
                // third argument and returns what follows the delimiter. For "a,b,c", "," and
                // "ONE", the delimiter is at index 1, ONE becomes "a", and the result is "b,c".
                // With no delimiter the whole text goes to the variable and the result is empty.
                // That lets a loop feeding the result back in stop once the text is used up.
                Chk(cmd, 3, 3, ref params_, @"Usage: SET %FULLTEXT = Delim( %FULLTEXT, Delimiter, Variable_to_store_one_in) e.g. (""a,b,c"", "","", ""ONE"") - %fulltext now equals ""b,c"", and %ONE = ""a"" ");
                try
                {
                    if (string.IsNullOrEmpty(params_[1]))
                    {
                        throw new Exception("Delimiter is blank");
                    }
                    if (string.IsNullOrEmpty(params_[2]))
                    {
                        throw new Exception("Variable to store in is blank");
                    }
                    if (string.IsNullOrEmpty(params_[0]))
                    {
                        // Empty input stores an empty string under the name rather than removing
                        // the key, which differs from SET and SetVariable.
                        this.GlobalVariableCache[params_[2].ToUpper()] = "";
                    }
                    else
                    {
                        i = params_[0].IndexOf(params_[1]);
                        if (i == -1)
                        {
                            this.GlobalVariableCache[params_[2].ToUpper()] = params_[0];
                            result = "";
                        }
                        else
                        {
                            delim = params_[0].Substring(0, i);
                            this.GlobalVariableCache[params_[2].ToUpper()] = delim;
                            result = params_[0].Remove(0, i + params_[1].Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: SET %FULLTEXT = Delim( %FULLTEXT, Delimiter, Variable_to_store_one_in) e.g. (\"a,b,c\", \",\", \"ONE\") - %fulltext now equals \"b,c\", and %ONE = \"a\"\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "TRUNC") || (cmdup == "TRUNCATE"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Truncate( Value ) e.g. (\"123.45\")");
                try
                {
                    result = params_[0];
                    // The value is parsed as a decimal in the current culture. Truncate cuts
                    // toward zero, so -2.7 gives -2 where Floor would give -3.
                    result = Convert.ToString(Math.Truncate(Convert.ToDecimal(params_[0])));
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Truncate( Value ) e.g. (\"123.45\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "CEIL") || (cmdup == "CEILING"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Ceiling( Value ) e.g. (\"123.45\")");
                try
                {
                    result = params_[0];
                    // Ceiling rounds toward positive infinity: 2.1 gives 3 and -2.7 gives -2.
                    result = Convert.ToString(Math.Ceiling(Convert.ToDecimal(params_[0])));
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Ceiling( Value ) e.g. (\"123.45\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "FLOOR"))
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Floor( Value ) e.g. (\"123.45\")");
                try
                {
                    result = params_[0];
                    // Floor rounds toward negative infinity: 2.9 gives 2 and -2.1 gives -3.
                    result = Convert.ToString(Math.Floor(Convert.ToDecimal(params_[0])));
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Floor( Value ) e.g. (\"123.45\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "INDEXOF") || (cmdup == "FIND"))
            {
                Chk(cmd, 3, 3, ref params_, "Usage: IndexOf( FullText, SearchValue, FromStart) e.g. (\"ABCdefGHI\", \"def\", \"Yes\")");
                try
                {
                    // The third argument, read with AsBool, picks the direction: true searches
                    // from the start, and false uses LastIndexOf. Both return the zero-based
                    // position or -1. In "abcabc", searching for "bc" gives 1 forwards and 4
                    // backwards.
                    if (TCoreRoutines.AsBool(params_[2]))
                    {
                        result = Convert.ToString(params_[0].IndexOf(params_[1]));
                    }
                    else
                    {
                        result = Convert.ToString(params_[0].LastIndexOf(params_[1]));
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: IndexOf( FullText, SearchValue, FromStart) e.g. (\"ABCdefGHI\", \"def\", \"Yes\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "REPLACE") || (cmdup == "STRINGREPLACE"))
            {
                Chk(cmd, 3, 3, ref params_, "Usage: Replace( Value, SearchValue, ReplaceValue) e.g. (\"ABCxyzGHI\", \"xyz\", \"DEF\")");
                try
                {
                    // Replaces every occurrence. An empty search value makes String.Replace throw,
                    // which is reported with the usage text.
                    result = params_[0].Replace(params_[1], params_[2]);
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Replace( Value, SearchValue, ReplaceValue) e.g. (\"ABCxyzGHI\", \"xyz\", \"DEF\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "CONTAINS"))
            {
                Chk(cmd, 2, 2, ref params_, "Usage: Contains(FullText, SearchValue) e.g. (\"ABCDEFGHI\", \"ABC\")");
                try
                {
                    // An empty text or an empty search value gives "false" here, even though
                    // String.Contains reports an empty search value as found.
                    if (string.IsNullOrEmpty(params_[0]) || string.IsNullOrEmpty(params_[1]))
                    {
                        result = "false";
                    }
                    else
                    {
                        result = (params_[0].Contains(params_[1]) ? "true" : "false");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Contains(FullText, SearchValue) e.g. (\"ABCDEFGHI\", \"ABC\")\r\n" + ex.Message);

                }
            }
            else if ((cmdup == "STARTSWITH"))
            {
                Chk(cmd, 2, 2, ref params_, "Usage: StartsWith(FullText, SearchValue) e.g. (\"ABCDEFGHI\", \"ABC\")");
                try
                {
                    // Uses the same empty-argument rule as Contains; StartsWith and EndsWith both
                    // return the text "true" or "false".
                    if (string.IsNullOrEmpty(params_[0]) || string.IsNullOrEmpty(params_[1]))
                    {
                        result = "false";
                    }
                    else
                    {
                        result = (params_[0].StartsWith(params_[1]) ? "true" : "false");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: StartsWith(FullText, SearchValue) e.g. (\"ABCDEFGHI\", \"ABC\")\r\n" + ex.Message);

                }
            }
            else if ((cmdup == "ENDSWITH"))
            {
                Chk(cmd, 2, 2, ref params_, "Usage: EndsWith(FullText, SearchValue) e.g. (\"ABCDEFGHI\", \"ABC\")");
                try
                {
                    if (string.IsNullOrEmpty(params_[0]) || string.IsNullOrEmpty(params_[1]))
                    {
                        result = "false";
                    }
                    else
                    {
                        result = (params_[0].EndsWith(params_[1]) ? "true" : "false");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: EndsWith(FullText, SearchValue) e.g. (\"ABCDEFGHI\", \"ABC\")\r\n" + ex.Message);

                }
            }
            else if ((cmdup == "ASXML") || (cmdup == "ASXMLTEXT"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: AsXMLText(""text"", isAttribute ) e.g. (""bob ""the builder"", False) : returns ""Bob &quot;the builder&quot;""");
                // Escaping is left to TCoreRoutines.AsXMLText. The second argument, read with
                // AsBool, says whether the text is meant for an attribute value.
                result = TCoreRoutines.AsXMLText(params_[0], TCoreRoutines.AsBool(params_[1]));
            }
            else if ((cmdup == "ASBOOL") || (cmdup == "BOOL") || (cmdup == "BOOLEAN") || (cmdup == "TF") || (cmdup == "YN") || (cmdup == "ASBOOLEAN"))
            {
                Chk(cmd, 1, 1, ref params_, @"Usage: BOOL(""text"") e.g. (""no"") : returns ""true"" if starts with Y, T, or 1. Otherwise returns ""false""");
                // Turns any value into exactly "true" or "false" using TCoreRoutines.AsBool. That
                // is useful before AND or OR, which insist on boolean text.
                result = TCoreRoutines.AsBool(params_[0]) ? "true" : "false";
            }
            else if ((cmdup == "CONVERTDATETIME"))
            {
                Chk(cmd, 3, 4, ref params_, @"Usage: ConvertDateTime( SourceValue, SourceFormatString, DestinationFormatString {, DefaultStringIfFails} ) e.g. (""10/12/10 01:23"", ""dd/MM/yy HH:nn"", ""dd-MMM-yyyy"", ""10/12/10 01:23"" )");
                DateTime dt;
                // Parses with the exact .NET custom format given as the second argument, using the
                // current culture because the provider is null, then reformats with the third. If
                // parsing fails, the optional fourth argument is returned, or an empty string when
                // there is none, instead of an error.
                if (DateTime.TryParseExact(params_[0], params_[1], null, System.Globalization.DateTimeStyles.None, out dt))
                {
                    result = dt.ToString(params_[2]);
                }
                else
                {
                    if (params_.Count >= 4)
                    {
                        result = params_[3];
                    }
                    else
                    {
                        result = "";
                    }
                }
            }
            else if ((cmdup.StartsWith("COMPAREDATETIME")) || (cmdup.StartsWith("COMPARETIME")) || (cmdup.StartsWith("COMPAREDATE")))
            {
                // Matches any name that starts with COMPAREDATE or COMPARETIME, so COMPAREDATES
                // also lands here. Both values must be in the "dd-MMM-yyyy HH:mm:ss.fff" form that
                // %now and %datetime produce. The result is -1, 0 or 1.
                Chk(cmd, 2, 2, ref params_, @"Usage: CompareDateTime(DT1, DT2) e.g. (""01-Jan-2000 00:00:00.000"", ""02-Jan-2000 12:00:00.000"") - returns -1 if D1 < D2, 0 if equal, or 1 if D1 > D2");
                try
                {
                    DateTime date1, date2;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && DateTime.TryParseExact(params_[1], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date2))
                    {
                        if (date1 < date2) { result = "-1"; } else if (date1 > date2) { result = "1"; } else { result = "0"; };
                    }
                    else
                    {
                        throw new Exception("Could not parse dates");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: CompareDateTime(DT1, DT2) e.g. (\"01-Jan-2000 00:00:00.000\", \"02-Jan-2000 12:00:00.000\") - returns -1 if D1 < D2, 0 if equal, or 1 if D1 > D2\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "TOTALSECONDS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: TotalSeconds( Start, End) e.g. (""01-Jan-2000 00:00:00.000"", ""01-Jan-2000 00:05:30.000"") - returns 300.5 (use Floor() for integer)");
                try
                {
                    DateTime date1, date2;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && DateTime.TryParseExact(params_[1], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date2))
                    {
                        // Computes end minus start, so an end before the start gives a negative
                        // number. Fractions survive, so a gap of one minute and 30.5 seconds gives
                        // 90.5.
                        result = Convert.ToString((date2 - date1).TotalSeconds);
                    }
                    else
                    {
                        throw new Exception("Could not parse dates");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: TotalSeconds(Start, End) e.g. (\"01-Jan-2000 00:00:00.000\", \"01-Jan-2000 00:05:30.000\") - returns 300.5 (use Floor() for integer)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "TOTALMINUTES"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: TotalMinutes(Start, End) e.g. (""01-Jan-2000 00:00:00.000"", ""01-Jan-2000 00:05:30.000"") - returns 5.5 (use Floor() for integer)");
                try
                {
                    DateTime date1, date2;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && DateTime.TryParseExact(params_[1], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date2))
                    {
                        // Uses the same fixed format and sign rule as TotalSeconds, expressed in
                        // minutes, so five minutes thirty seconds gives 5.5.
                        result = Convert.ToString((date2 - date1).TotalMinutes);
                    }
                    else
                    {
                        throw new Exception("Could not parse dates");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: TotalMinutes(Start, End) e.g. (\"01-Jan-2000 00:00:00.000\", \"01-Jan-2000 00:05:30.000\") - returns 5.5 (use Floor() for integer)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "TOTALHOURS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: TotalHours(Start, End) e.g. (""01-Jan-2000 00:00:00.000"", ""02-Jan-2000 01:30:00.000"") - returns 25.5 (use Floor() for integer)");
                try
                {
                    DateTime date1, date2;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && DateTime.TryParseExact(params_[1], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date2))
                    {
                        // Same rule in hours, so a gap of a day and ninety minutes gives 25.5.
                        result = Convert.ToString((date2 - date1).TotalHours);
                    }
                    else
                    {
                        throw new Exception("Could not parse dates");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: TotalHours(Start, End) e.g. (\"01-Jan-2000 00:00:00.000\", \"02-Jan-2000 01:30:00.000\") - returns 25.5 (use Floor() for integer)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "TOTALDAYS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: TotalDays(Start, End) e.g. (""01-Jan-2000 00:00:00.000"", ""02-Jan-2000 12:00:00.000"") - returns 1.5 (use Floor() for integer)");
                try
                {
                    DateTime date1, date2;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && DateTime.TryParseExact(params_[1], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date2))
                    {
                        // Same rule in days, so a gap of thirty-six hours gives 1.5.
                        result = Convert.ToString((date2 - date1).TotalDays);
                    }
                    else
                    {
                        throw new Exception("Could not parse dates");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: TotalDays(Start, End) e.g. (\"01-Jan-2000 00:00:00.000\", \"02-Jan-2000 12:00:00.000\") - returns 1.5 (use Floor() for integer)\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "ADDSECONDS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: AddSeconds( DateTime, value) e.g. (""01-Jan-2000 00:00:00.000"", ""30"")");
                try
                {
                    DateTime date1;
                    int offset = 0;
                    // The amount must be a whole number that Int32.TryParse accepts, so "1.5"
                    // fails and throws, and a negative amount moves backwards. The result uses the
                    // same fixed format as the input, so these calls can be chained.
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && Int32.TryParse(params_[1], out offset))
                    {
                        result = date1.AddSeconds(offset).ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date or value");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddSeconds(DateTime, value) e.g. (\"01-Jan-2000 00:00:00.000\", \"30\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "ADDMINUTES"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: AddMinutes(DateTime, value) e.g. (""01-Jan-2000 00:00:00.000"", ""30"")");
                try
                {
                    DateTime date1;
                    int offset = 0;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && Int32.TryParse(params_[1], out offset))
                    {
                        result = date1.AddMinutes(offset).ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date or value");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddMinutes(DateTime, value) e.g. (\"01-Jan-2000 00:00:00.000\", \"30\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "ADDHOURS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: AddHours(DateTime, value) e.g. (""01-Jan-2000 00:00:00.000"", ""30"")");
                try
                {
                    DateTime date1;
                    int offset = 0;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && Int32.TryParse(params_[1], out offset))
                    {
                        result = date1.AddHours(offset).ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date or value");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddHours(DateTime, value) e.g. (\"01-Jan-2000 00:00:00.000\", \"30\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "ADDDAYS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: AddDays(DateTime, value) e.g. (""01-Jan-2000 00:00:00.000"", ""30"")");
                try
                {
                    DateTime date1;
                    int offset = 0;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && Int32.TryParse(params_[1], out offset))
                    {
                        result = date1.AddDays(offset).ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date or value");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddDays(DateTime, value) e.g. (\"01-Jan-2000 00:00:00.000\", \"30\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "ADDMONTHS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: AddMonths(DateTime, value) e.g. (""01-Jan-2000 00:00:00.000"", ""30"")");
                try
                {
                    DateTime date1;
                    int offset = 0;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && Int32.TryParse(params_[1], out offset))
                    {
                        // DateTime.AddMonths keeps the day where possible and otherwise clamps it
                        // to the last day of the target month. For example, day 31 plus one month,
                        // landing in a 30-day month, gives day 30.
                        result = date1.AddMonths(offset).ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date or value");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddMonths(DateTime, value) e.g. (\"01-Jan-2000 00:00:00.000\", \"30\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "ADDYEARS"))
            {
                Chk(cmd, 2, 2, ref params_, @"Usage: AddYears(DateTime, value) e.g. (""01-Jan-2000 00:00:00.000"", ""30"")");
                try
                {
                    DateTime date1;
                    int offset = 0;
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.None, out date1) && Int32.TryParse(params_[1], out offset))
                    {
                        result = date1.AddYears(offset).ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date or value");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddYears(DateTime, value) e.g. (\"01-Jan-2000 00:00:00.000\", \"30\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "DATETIMETOLOCAL") || (cmdup == "DATTETIMETOLOCAL"))
            {
                Chk(cmd, 1, 1, ref params_, @"Usage: DateTimetoLocal( UTCDateTime ) e.g. (""01-Jan-2000 00:00:00.000"")");
                try
                {
                    DateTime date1;
                    // Parses the value as UTC and formats it in the machine's local time zone,
                    // using the same fixed format. DATTETIMETOLOCAL is accepted as an alternative
                    // name.
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.AssumeUniversal, out date1))
                    {
                        result = date1.ToLocalTime().ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: DateTimetoLocal(UTCDateTime ) e.g. (\"01-Jan-2000 00:00:00.000\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "DATETIMETOUTC") || (cmdup == "DATTETIMETOUTC"))
            {
                Chk(cmd, 1, 1, ref params_, @"Usage: DateTimetoUTC(LocalDateTime ) e.g. (""01-Jan-2000 00:00:00.000"")");
                try
                {
                    DateTime date1;
                    // Parses the value as local time and converts it to UTC in the same fixed
                    // format.
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.AssumeLocal, out date1))
                    {
                        result = date1.ToUniversalTime().ToString("dd-MMM-yyyy HH:mm:ss.fff");
                    }
                    else
                    {
                        throw new Exception("Could not parse date");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: DateTimetoUTC(LocalDateTime ) e.g. (\"01-Jan-2000 00:00:00.000\")\r\n" + ex.Message);
                }
            }
            else if ((cmdup == "DATETIMETOTICKS") || (cmdup == "DATTETIMETOTICKS"))
            {
                Chk(cmd, 1, 1, ref params_, @"Usage: DateTimetoTicks(LocalDateTime ) e.g. (""01-Jan-2000 00:00:00.000"")");
                try
                {
                    DateTime date1;
                    // Returns the tick count of the parsed wall-clock value with no time-zone
                    // conversion, on the same basis as %ticks rather than %utcticks.
                    if (DateTime.TryParseExact(params_[0], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.AssumeLocal, out date1))
                    {
                        result = Convert.ToString(date1.Ticks);
                    }
                    else
                    {
                        throw new Exception("Could not parse date");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: DateTimetoTicks(LocalDateTime ) e.g. (\"01-Jan-2000 00:00:00.000\")\r\n" + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Public entry point for one script line. It clears every output, runs Script_Command on
        /// the trimmed text, and turns any exception, including the one ERROR throws on purpose,
        /// into a false return after tracing its message. A blank line returns true with all
        /// outputs empty.
        /// </summary>
        public bool ParseScriptLine(string ScriptLine_, ref string ThisLabel, ref string GotoLabel, ref string GosubLabel, ref string EndTryLabel, ref string ErrorHandlerLabel, ref bool WasReturn, ref bool WasExit)
        {
            bool result = true;
            ThisLabel = "";
            GotoLabel = "";
            GosubLabel = "";
            EndTryLabel = "";
            ErrorHandlerLabel = "";
            WasReturn = false;
            WasExit = false;
            try
            {
                Log(ScriptLine_);
                string ss = ScriptLine_.Trim();
                if (!string.IsNullOrEmpty(ss))
                {
                    this.Script_Command(ss, ref ThisLabel, ref GotoLabel, ref GosubLabel, ref EndTryLabel, ref ErrorHandlerLabel, ref WasReturn, ref WasExit);
                }
                Log("*****************************************************");
            }
            catch (Exception ex)
            {
                result = false;
                Log(ex.Message);
                Log("*****************************************************");
            }
            return result;
        }

        /// <summary>
        /// Same as the other overload, but also copies the exception message into ErrMsg. ErrMsg is
        /// not touched when the line succeeds, so a variable reused across calls keeps its earlier
        /// message.
        /// </summary>
        public bool ParseScriptLine(string ScriptLine_, ref string ThisLabel, ref string GotoLabel, ref string GosubLabel, ref string EndTryLabel, ref string ErrorHandlerLabel, ref bool WasReturn, ref bool WasExit, ref string ErrMsg)
        {
            bool result = true;
            ThisLabel = "";
            GotoLabel = "";
            GosubLabel = "";
            EndTryLabel = "";
            ErrorHandlerLabel = "";
            WasReturn = false;
            WasExit = false;
            try
            {
                Log(ScriptLine_);
                string ss = ScriptLine_.Trim();
                if (!string.IsNullOrEmpty(ss))
                {
                    this.Script_Command(ss, ref ThisLabel, ref GotoLabel, ref GosubLabel, ref EndTryLabel, ref ErrorHandlerLabel, ref WasReturn, ref WasExit);
                }
                Log("*****************************************************");
            }
            catch (Exception ex)
            {
                result = false;
                ErrMsg = ex.Message;
                Log(ex.Message);
                Log("*****************************************************");
            }
            return result;
        }

        public bool ValidateOnly { get; set; }

        /// <summary>
        /// GetParameter uses this to accept bare words as numbers. It only checks that each
        /// character is a digit, '-', '.' or upper-case 'E', not their order. "12.5" and "-3" pass,
        /// as do "1-2" and "E", while "+5", "1e3" and the empty string fail.
        /// </summary>
        public bool IsNumeric(string s)
        {
            bool result = true; // Assume it is until proven otherwise
            string okstr = ("0123456789-.E");
            if (string.IsNullOrEmpty(s))
            {
                result = false;
            }
            else
            {
                string check_ = s;
                for (int i = 0; i < check_.Length; i++)
                {
                    char ch = check_[i];
                    if (okstr.IndexOf(ch) == -1)
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
    }
}
