/*
 * Builds tokens that, besides the base token's type and strings, can keep the parsed AST node of
 * the element they came from.
 */
using ActiproSoftware.Text.Parsing;
using RobotStudio.Services.Rapid.Language;
using System.Collections.Generic;

namespace RobotStudio.Services.RapidSync.SerializerRapid
{
    /// <summary>
    /// Token that can carry the AST node of a serialized element.
    /// </summary>
    internal class RapidSyncToken : RasToken
    {
        /// <summary>
        /// Set only by the constructors, and stays null when the strings-only constructor is used.
        /// </summary>
        public IAstNode AstNode { get; private set; }

        /// <summary>
        /// Copies the DOM element's AST node and also stores the element itself as UserData.
        /// </summary>
        public RapidSyncToken(TokenType tokenType, RapidDomElement domElem, params string[] strings)
            : base(tokenType)
        {
            this.AstNode = domElem.AstNode;
            this.Strings.AddRange(strings);
            this.UserData = domElem;
        }

        /// <summary>
        /// Keeps the given node but leaves UserData unset.
        /// </summary>
        public RapidSyncToken(TokenType tokenType, IAstNode node, params string[] strings)
            : base(tokenType)
        {
            this.AstNode = node;
            this.Strings.AddRange(strings);
        }

        public RapidSyncToken(TokenType tokenType, params string[] strings)
            : base(tokenType)
        {
            this.Strings.AddRange(strings);
        }
    }
}
