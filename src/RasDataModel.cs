using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;


namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Representation of a RAPID sentence.
    /// </summary>
    public class RasSentence
    {
        /// <summary>
        /// Primary data container tokenized within the sentence primitives
        /// </summary>
        private readonly List<RasToken> _tokens = new List<RasToken>();

        /// <summary>
        /// Provides read/write access to implemented sentence data.
        /// Typically, this is a callback link to the text or graphic editor
        /// that currently holds the line in focus.
        /// </summary>
        public object UserData { get; set; }

        /// <summary>
        /// Returns the RAPID sentence's collection of tokens.
        /// </summary>
        /// <returns>A collection of RasToken objects.</returns>
        public List<RasToken> Tokens
        {
            get { return _tokens; }
        }

        /// <summary>
        /// A textual representation of the sentence
        /// </summary>
        /// <returns>String representation of the sentence</returns>
        public override string ToString()
        {
            // Renders each token as its strings in brackets, joined by commas, e.g. two tokens
            // give "[MoveL],[p10,v100]".
            StringBuilder sb = new StringBuilder();

            foreach (RasToken rt in Tokens)
            {
                if (sb.Length > 0)
                    sb.Append(",");

                sb.Append("[");
                for (int a = 0; a < rt.Strings.Count; a++)
                {
                    if (a > 0)
                        sb.Append(",");

                    sb.Append(rt.Strings[a]);
                }
                sb.Append("]");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Return a token of a certain type
        /// </summary>
        /// <param name="tokenType">this type of token will be found</param>
        /// <param name="n">the token of this type will be found</param>
        /// <returns>RasToken object of a certain type</returns>
        public RasToken FindToken(RasToken.TokenType tokenType, int n)
        {
            // The index n is one-based; 0 returns null and any n past the last match also yields
            // null through FirstOrDefault.
            if (n == 0)
                return null;

            // Tokens match by category rather than exact type, so asking for Const also finds Var,
            // Pers or TaskPers when they share its category.
            return
                Tokens
                .Where(t => RasToken.GetCategory(t.Type) == RasToken.GetCategory(tokenType))
                .Skip(n - 1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Find the one token of type tokenType
        /// </summary>
        /// <param name="tokenType">this type of token will be found</param>
        /// <returns>RasToken object of a certain type</returns>
        public RasToken FindToken(RasToken.TokenType tokenType)
        {
            return FindToken(tokenType, 1);
        }

        /// <summary>
        /// Get the first data name from the variable declaration of the sentence
        /// </summary>
        /// <returns>the first data name from the variable declaration</returns>
        public string GetDataNameTokenData()
        {
            RasToken tok = FindToken(RasToken.TokenType.DataName);
            if (tok == null)
                throw new ApplicationException("No DataName token in sentence");

            return tok.GetString();
        }

        /// <summary>
        /// Get the data type from the first variable declaration of the sentence
        /// </summary>
        /// <returns>the data type of the first variable declaration</returns>
        public string GetDataTypeTokenData()
        {
            RasToken tok = FindToken(RasToken.TokenType.DataType);
            if (tok == null)
                throw new ApplicationException("No DataType token in sentence");

            return tok.GetString();
        }

        /// <summary>
        /// Get the value from the first Const token
        /// </summary>
        /// <returns> the value from the first Const token </returns>
        public RasToken.TokenType GetDataStorageTokenData()
        {
            // Returns the actual storage type found, which may be any type in the same category as
            // Const.
            RasToken tok = FindToken(RasToken.TokenType.Const);
            if (tok == null)
                throw new ApplicationException("No Const token in sentence");

            return tok.Type;
        }

        /// <summary>
        /// Get the scope information from the block token
        /// </summary>
        /// <returns> the scope information from the block token </returns>
        public RasDataIdContainer GetDataBlockTokenData()
        {
            RasToken tok = FindToken(RasToken.TokenType.Block);
            if (tok == null)
                throw new ApplicationException("No Block token in sentence");

            bool isLocal = false;
            bool isRoutine = false;

            // String index 1 holds the scope keyword; task and module follow at 2 and 3, and the
            // routine name at 4 only for ROUTINE scope.
            string scope = tok.GetString(1);
            // The scope keywords are matched exactly and in upper case; anything else throws.
            if (scope.CompareTo("ROUTINE") == 0)
            {
                isRoutine = true;
                isLocal = false;
            }
            else if (scope.CompareTo("LOCAL") == 0)
            {
                isRoutine = false;
                isLocal = true;
            }
            else if (scope.CompareTo("GLOBAL") == 0)
            {
                isRoutine = false;
                isLocal = false;
            }
            else
                throw new ApplicationException("Erroneous block token data");

            RasDataId dataId = new RasDataId();
            dataId.TaskName = tok.GetString(2);
            dataId.ModuleName = tok.GetString(3);
            if (isRoutine) dataId.RoutineName = tok.GetString(4);
            return new RasDataIdContainer(isLocal, dataId);
        }

        /// <summary>
        /// Get value from the value token data
        /// </summary>
        /// <returns> the value from the value token data </returns>
        public string GetDataValueTokenData()
        {
            RasToken tok = FindToken(RasToken.TokenType.Value);
            if (tok == null)
                throw new ApplicationException("No Value token in sentence");

            return tok.GetString();
        }

        /// <summary>
        /// Get dimension of the first variable declaration of the sentence
        /// </summary>
        /// <returns>the variable declaration dimension</returns>
        public int[] GetDataDimTokenData()
        {
            // Dimensions that are absent stay 0, so a scalar declaration yields {0, 0, 0}.
            int[] dim = new int[3] { 0, 0, 0 };

            RasToken tok = FindToken(RasToken.TokenType.Dim);
            if (tok == null)
                return dim;

            // GetInt takes a one-based index, so dim[0] comes from string 1.
            if (tok.Strings.Count >= 1)
                dim[0] = tok.GetInt(1);
            if (tok.Strings.Count >= 2)
                dim[1] = tok.GetInt(2);
            // Only an exact count of three fills the third dimension; a token with more strings
            // still leaves dim[2] at 0.
            if (tok.Strings.Count == 3)
                dim[2] = tok.GetInt(3);

            return dim;
        }

        /// <summary>
        /// Get path type and instruction name from the path instruction token
        /// </summary>
        public void GetInstructionNameTokenData(out RasToken.TokenType instructionTokenType, out string instructionName)
        {
            RasToken tok = FindToken(RasToken.TokenType.PathInstruction);
            if (tok == null)
                throw new ApplicationException("No PathInstruction token in sentence");
            instructionTokenType = tok.Type;
            // The instruction name is taken from the first string without checking that one
            // exists.
            instructionName = tok.Strings[0];
        }



        /// <summary>
        /// Check if sentences are equal.
        /// </summary>
        /// <param name="sentence">sentence to check with</param>
        /// <returns>boolean, true if the sentences are equal</returns>
        public bool Equals(RasSentence sentence)
        {
            // Sentences are equal only when they have the same number of tokens and each pair is
            // equal in order.
            if (Tokens.Count != sentence.Tokens.Count)
                return false;

            for (int a = 0; a < Tokens.Count; a++)
            {
                if (!RasCommon.Equal(Tokens[a], sentence.Tokens[a]))
                    return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Collection of sentences with a container for additional path attributes for edit.
    /// </summary>
    public class RasSentenceCollection : List<RasSentence>
    {
        /// <summary>
        /// Construct an empty instance
        /// </summary>
        public RasSentenceCollection()
        {
            // Attributes always starts as an empty list, never null, so callers can pass it on
            // without a check.
            Attributes = new List<string>();
        }

        /// <summary>
        /// Returns the additional path attributes after exploration.
        /// </summary>
        /// <returns>A collection of strings, each holding an attribute</returns>
        /// <remarks>The strings can contain whole sections since editing is done on a token level</remarks>
        public List<string> Attributes { get; private set; }
    }
}
