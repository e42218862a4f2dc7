using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Tokens that describe a RAPID routine
    /// </summary>
    public class RasToken
    {
        /// <summary>
        /// What kind of RAPID token is it?
        /// </summary>
        public enum TokenType {
                              /// <summary>
                              /// The word PROC
                              /// </summary>
                              PathInstruction,
                              /// <summary>
                              /// Not used
                              /// </summary>
                              PathCall,
                              /// <summary>
                              /// Parameter name (mandatory)
                              /// </summary>
                              RequiredArgument, 
                              /// <summary>
                              /// Parameter name (optional)
                              /// </summary>
                              OptionalArgument, 
                              /// <summary>
                              /// Parameter name (optional argument that must be set if earlier optional param was used)
                              /// </summary>
                              ConditionalArgument, 
                              /// <summary>
                              /// Not used
                              /// </summary>
                              DataName,
                              /// <summary>
                              /// Data type of parameters
                              /// </summary>
                              DataType, 
                              /// <summary>
                              /// Constant keyword
                              /// </summary>
                              Const,
                              /// <summary>
                              /// Not used
                              /// </summary>
                              Var, 
                              /// <summary>
                              /// Not used
                              /// </summary>
                              Pers, 
                              /// <summary>
                              /// Not used
                              /// </summary>
                              TaskPers,
                              /// <summary>
                              /// Not used
                              /// </summary>
                              Value,
                              /// <summary>
                              /// Not used
                              /// </summary>
                              Block, 
                              /// <summary>
                              /// Dimension declaration, i.e., 
                              /// three dots in succession, an 
                              /// asterisk, a sqauare bracket, or clyindrical bracket
                              /// </summary>
                              Dim,
                              /// <summary>
                              /// Something unexpected
                              /// </summary>
                              Invalid
        };

        /// <summary>
        /// Kind of argument token
        /// </summary>
        public enum ArgumentType {atNotApplicable,atOther,atName,atLiteral,atUnknown};

        private TokenType _type;
        /// <summary>
        /// What type of syntax element is this?
        /// </summary>
        public TokenType Type { get { return _type; } set { _type = value; } }

        private ArgumentType _atype;
        /// <summary>
        /// Type of argument
        /// </summary>
        public ArgumentType ArgType { get { return _atype; } set { _atype = value; } }

        private object _userData;
        /// <summary>
        /// With each of the RAPID tokens, we want to include user data. This 
        /// type libc property stores an object of your implementation
        /// </summary>
        public object UserData { get { return _userData; } set { _userData = value; } }

        private StringCollection _strings = new StringCollection();
        /// <summary>
        /// Tokens can have a number of strings as data. For instance, Dimension tokens
        /// may have four string (... * [ ]) and Argument token may have up to five strings
        /// </summary>
        public StringCollection Strings { get { return _strings; } }

        /// <summary>
        /// Creates an empty token object
        /// </summary>
        public RasToken()
        {
        }

        /// <summary>
        /// Creates a token of a type, with no user data
        /// </summary>
        /// <param name="type"></param>
        public RasToken(TokenType type)
            : this(type, null)
        {
        }

        /// <summary>
        /// Helper constructor
        /// </summary>
        /// <param name="type"></param>
        /// <param name="userData"></param>
        public RasToken(TokenType type, object userData)
        {
            this.Type = type;
            this.ArgType = ArgumentType.atNotApplicable;
            this.UserData = userData;
        }

        /// <summary>
        /// Get string part no N
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public string GetString(int n)
        {
            // String parts are numbered from 1, so n must be between 1 and Count; n of 0 or less
            // is not caught here and fails in the indexer instead.
            if(Strings.Count < n) throw new ApplicationException("Not enough strings in token string vector");
            return Strings[n - 1];
        }

        /// <summary>
        /// Get string part of a token that only has one string
        /// </summary>
        /// <returns></returns>
        public string GetString()
        {
            // Reads the first string before checking the count, so an empty token reports "Not
            // enough strings" rather than the single-string error.
            string str = GetString(1);
            if (Strings.Count != 1) throw new ApplicationException("Token assumed to have only one string");
            return str;
        }

        /// <summary>
        /// Get string part no @n and convert it to numeric format
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public int GetInt(int n)
        {
            // Throws if the string is not a valid 32-bit integer.
            return Convert.ToInt32(GetString(n));
        }

        /// <summary>
        /// Extracts the necessary information from the token to call the RAPID routine
        /// </summary>
        /// <param name="constantParameters"></param>
        /// <param name="parameterName"></param>
        /// <param name="expression"></param>
        /// <param name="argumentTokenType"></param>
        public void GetArgumentData(List<RasInstructionParameter> constantParameters, out string parameterName, out string expression, out TokenType argumentTokenType)
        {
            // Outputs start null so a non-argument token throws with them already assigned except
            // argumentTokenType.
            parameterName = null;
            expression = null;

            switch (Type)
            {
            case TokenType.RequiredArgument:
            case TokenType.OptionalArgument:
            case TokenType.ConditionalArgument:
                // The original argument kind is passed out unchanged; only these three kinds are
                // accepted.
                argumentTokenType = Type;
                parameterName = GetString(1);
                // An unknown parameter or null list gives an empty type, which GetArgumentValue
                // does not use.
                string paramType = GetArgumentDataType(parameterName, constantParameters);
                expression = GetArgumentValue(paramType);
                break;
            default:
                throw new ApplicationException("Not argument token");
            }
        }

        /// <summary>
        /// Returns the data type of the parameter
        /// </summary>
        /// <param name="parameterName"></param>
        /// <param name="constantParameters"></param>
        /// <returns></returns>
        public string GetArgumentDataType(string parameterName, List<RasInstructionParameter> constantParameters)
        {
            // A null parameter list yields an empty type rather than an exception.
            if (constantParameters == null)
            {
                return string.Empty;
            }

            // Retrieve RAPID parameters for this constant path instruction;
            RasInstructionParameter retrievedParameter = constantParameters.FirstOrDefault(i => string.Compare(parameterName, i.Name) == 0);
            if (retrievedParameter == null)
            {
                return string.Empty;
            }

            return retrievedParameter.Datatype;
        }

        /// <summary>
        /// Returns the value of the specified type of parameter
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public string GetArgumentValue(String dataType)
        {
            // String 1 holds the parameter name and string 2 the value, so value lookups need at
            // least two strings.
            switch (ArgType)
            {
                case ArgumentType.atNotApplicable:
                    // Null signals no usable value, as does atUnknown below.
                    return null; // Invalid type of argument
                case ArgumentType.atOther:
                    // A single-string atOther argument is a switch without a value and returns
                    // empty instead of throwing.
                    if(Strings.Count == 1)
                    {
                        return string.Empty; // empty arg (say \Conc VAR1); do not know what
                    }
                    return GetString(2);
                case ArgumentType.atName:
                    return GetString(2);
                case ArgumentType.atLiteral:
                    return GetString(2);
                case ArgumentType.atUnknown:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Needed to preserve binary compatibility with RobotStudio 5
        /// </summary>
        /// <param name="tokenType"></param>
        /// <returns></returns>
        public static TokenType GetCategory(TokenType tokenType)
        {
            // Collapses related kinds into one category: both path kinds map to PathInstruction,
            // all argument kinds to RequiredArgument, all declaration keywords to Const; others
            // map to themselves.
            switch (tokenType)
            {
                case TokenType.PathInstruction: 
                case TokenType.PathCall:
                    return TokenType.PathInstruction;
                case TokenType.RequiredArgument:
                case TokenType.OptionalArgument:
                case TokenType.ConditionalArgument:
                    return TokenType.RequiredArgument;
                case TokenType.DataName: 
                    return tokenType;
                case TokenType.Const:
                case TokenType.Var:
                case TokenType.Pers:
                case TokenType.TaskPers:
                    return TokenType.Const;
                case TokenType.DataType: 
                case TokenType.Value:
                case TokenType.Block:
                case TokenType.Dim: 
                    return tokenType;
                default:
                    return tokenType;
            }
        }
        
        /// <summary>
        /// Helper to print token in debug
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            // Debug form, e.g. a token of type Dim with strings "*" and "[" prints "Dim:[*,[]".
            str.Append(Type.ToString() + ":");
            str.Append("[");
            for (int i=0;i<Strings.Count;i++)
            {
                if(i>0) str.Append(",");
                str.Append(Strings[i]);
            }
            str.Append("]");
            return str.ToString();
        }
    }
}
