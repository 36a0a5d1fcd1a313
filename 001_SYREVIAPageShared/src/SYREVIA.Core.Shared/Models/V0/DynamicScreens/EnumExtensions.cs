/*
 * Adds an extension method on the text entry type that returns true only for numberPassword,
 * textPassword and textWebPassword, so callers can test for a password kind in one call.
 */
using SYREVIA.Core.Shared.Models.DynamicScreens;

namespace SYREVIA.Core.Shared.Models.V0.DynamicScreens
{
    public static class EnumExtensions
    {
        public static bool IsHiddenPasswordType(this ScreenEditTextEntryType type)
        {
            return (type == ScreenEditTextEntryType.numberPassword)
                || (type == ScreenEditTextEntryType.textPassword)
                || (type == ScreenEditTextEntryType.textWebPassword);
        }
    }
}
