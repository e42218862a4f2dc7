/*
 * Classifies RAPID tokens for the sync engine. Tokens are compatible when their types fall in the
 * same category, and equal when the type and every string match. It also flags four data type
 * names as supported by the station.
 */
using System;

namespace RobotStudio.Services.RapidSync
{
    using RT = RasToken.TokenType;
    internal class RasCommon
    {
        /// <summary>
        /// Groups token types into categories for IsCompatible. Optional and conditional arguments
        /// share one category, as do the four storage kinds. Every unlisted type maps to 0, so two
        /// unlisted types count as compatible.
        /// </summary>
        private static int GetCategoryForCompatibility(RasToken token)
        {
            switch (token.Type)
            {
                case RT.PathInstruction:
                    return 1;
                case RT.PathCall:
                    return 2;
                case RT.RequiredArgument:
                    return 3;
                case RT.OptionalArgument:
                case RT.ConditionalArgument:
                    return 4;
                case RT.DataName:
                    return 5;
                case RT.DataType:
                    return 6;
                case RT.Const:
                case RT.Var:
                case RT.Pers:
                case RT.TaskPers:
                    return 7;
                case RT.Value:
                    return 8;
                case RT.Block:
                    return 9;
                case RT.Dim:
                    return 10;
            }

            return 0;
        }

        public static bool IsCompatible(RasToken a, RasToken b)
        {
            return GetCategoryForCompatibility(a) == GetCategoryForCompatibility(b);
        }

        public static bool Equal(RasToken tok1, RasToken tok2)
        {
            // Count and type are checked before the loop, so it can index both string lists up to
            // the same bound.
            if (tok1.Strings.Count != tok2.Strings.Count)
                return false;

            if (tok1.Type != tok2.Type)
                return false;

            long numStrs = tok1.Strings.Count;
            for (int i = 0; i < numStrs; i++)
            {
                if (tok1.Strings[i].CompareTo(tok2.Strings[i]) != 0)
                    return false;
            }
            return true;
        }

        public static bool IsStationSupportedDataType(string dt)
        {
            // Matching is exact and case-sensitive, so any other spelling returns false.
            return String.Equals(dt, "robtarget") ||
                String.Equals(dt, "jointtarget") ||
                String.Equals(dt, "wobjdata") ||
                String.Equals(dt, "tooldata");
        }
    }
}
