/*
 * Unit tests for the model types the engine works on: tokens, sentences, the similarity matrix,
 * log messages and data ids. Sentences come from EngineTests.S through the static import, and
 * single tokens come from the local Token helper. No station or serializer is involved.
 */
using System;
using System.Linq;
using RobotStudio.Services.RapidSync;
using Xunit;
using static RapidSync.Tests.EngineTests;

namespace RapidSync.Tests
{
    public class ModelTests
    {
        private static RasToken Token(RasToken.TokenType type, params string[] strings)
        {
            // Builds a bare token of one type whose strings are given in order; its ArgType is
            // left unset.
            var token = new RasToken(type);
            token.Strings.AddRange(strings);
            return token;
        }

        [Fact]
        public void SimilarityPrefersTheNearerString()
        {
            var target = new RasSentenceCollection { S("DataName:p10") };
            var master = new RasSentenceCollection { S("DataName:x99"), S("DataName:p11") };
            var matrix = new RasMatrix<int>();

            RasCosts.InitSimilarityMatrix(matrix, target, master);

            // The matrix is indexed [target, master]. p11 differs from p10 in one character while
            // x99 differs in every character, so pairing with master 1 must score higher than
            // pairing with master 0.
            Assert.True(matrix[0, 1] > matrix[0, 0]);
        }

        [Fact]
        public void TokensAreCompatibleAndEqualByCategoryTypeAndStrings()
        {
            // Compatibility goes by category: Const and TaskPers share one, and optional and
            // conditional arguments share one, but required and optional arguments do not.
            Assert.True(RasCommon.IsCompatible(Token(RasToken.TokenType.Const), Token(RasToken.TokenType.TaskPers)));
            Assert.True(RasCommon.IsCompatible(Token(RasToken.TokenType.OptionalArgument), Token(RasToken.TokenType.ConditionalArgument)));
            Assert.False(RasCommon.IsCompatible(Token(RasToken.TokenType.RequiredArgument), Token(RasToken.TokenType.OptionalArgument)));
            // Equality needs the same type, the same number of strings and the same strings
            // compared case-sensitively.
            Assert.True(RasCommon.Equal(Token(RasToken.TokenType.Value, "a", "b"), Token(RasToken.TokenType.Value, "a", "b")));
            Assert.False(RasCommon.Equal(Token(RasToken.TokenType.Value, "a", "b"), Token(RasToken.TokenType.Value, "a")));
            Assert.False(RasCommon.Equal(Token(RasToken.TokenType.Value, "a"), Token(RasToken.TokenType.DataName, "a")));
            Assert.False(RasCommon.Equal(Token(RasToken.TokenType.Value, "a"), Token(RasToken.TokenType.Value, "A")));
            Assert.True(RasCommon.IsStationSupportedDataType("jointtarget"));
            // The data type check is case-sensitive, so "RobTarget" fails where "robtarget" would
            // be tried; num is not a station type.
            Assert.False(RasCommon.IsStationSupportedDataType("RobTarget"));
            Assert.False(RasCommon.IsStationSupportedDataType("num"));
        }

        [Fact]
        public void LogMessagesAreKeptOnceAndRankedByCategory()
        {
            var log = new RasLogMessageCollection();
            // An empty collection reports 1000 as its highest category.
            Assert.Equal(1000, log.HighestMessageCategory);
            log.Add(new RasLogMessage(RasLogMessageID.DATA_CREATED, "p10", "robtarget"));
            log.Add(new RasLogMessage(RasLogMessageID.DATA_CREATED, "p10", "robtarget"));
            // The second add repeats the same id and strings and is kept once. The third has the
            // strings swapped and counts as a different message, which gives a count of 2.
            log.Add(new RasLogMessage(RasLogMessageID.DATA_CREATED, "robtarget", "p10"));
            Assert.Equal(2, log.Count);
            // DATA_ARRAY raises the rank to 2000 without being an error. DATA_HIDDEN at 3000 is
            // the first that sets ContainsError, and SYNC_ABORTED reaches 4000.
            log.Add(new RasLogMessage(RasLogMessageID.DATA_ARRAY, "p10"));
            Assert.Equal(2000, log.HighestMessageCategory);
            Assert.False(log.ContainsError);
            log.Add(new RasLogMessage(RasLogMessageID.DATA_HIDDEN));
            Assert.Equal(3000, log.HighestMessageCategory);
            Assert.True(log.ContainsError);
            log.Add(new RasLogMessage(RasLogMessageID.SYNC_ABORTED));
            Assert.Equal(4000, log.HighestMessageCategory);
        }

        [Fact]
        public void SentencesFindTokensByCategoryAndReadTheirData()
        {
            var sentence = S("DataName:p10", "DataType:num", "Pers:PERS", "Value:[1,2]", "Block:ROUTINE T_ROB1 M1 Path_10", "Dim:2 3");
            // Asking for the Const category finds the Pers token. The occurrence index is 1-based,
            // so index 0 returns null, and index 2 returns null because there is only one storage
            // token.
            Assert.Equal("PERS", sentence.FindToken(RasToken.TokenType.Const).GetString());
            Assert.Null(sentence.FindToken(RasToken.TokenType.Const, 0));
            Assert.Null(sentence.FindToken(RasToken.TokenType.Const, 2));
            Assert.Equal(RasToken.TokenType.Pers, sentence.GetDataStorageTokenData());
            // In a ROUTINE block the fourth string is the routine name, and the data is not local.
            RasDataIdContainer routine = sentence.GetDataBlockTokenData();
            Assert.Equal("Path_10", routine.DataId.RoutineName);
            Assert.False(routine.Local);
            Assert.True(S("Block:LOCAL T_ROB1 M1").GetDataBlockTokenData().Local);
            var global = S("Block:GLOBAL T_ROB1 M1").GetDataBlockTokenData();
            Assert.False(global.Local);
            Assert.Equal("M1", global.DataId.ModuleName);
            // Block keywords are case-sensitive: "LOCAL" sets Local, and "local" throws
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => S("Block:local T_ROB1 M1").GetDataBlockTokenData());
            // The dimensions always come back as three entries, padded with zeros; with no Dim
            // token all three are 0.
            Assert.Equal(new[] { 2, 3, 0 }, sentence.GetDataDimTokenData());
            Assert.Equal(new[] { 0, 0, 0 }, S("DataName:p10").GetDataDimTokenData());

            var call = S("PathInstruction:MoveL", "RequiredArgument:ToPoint p10", "OptionalArgument:WObj wobj1");
            // The second argument-category occurrence here is the optional WObj token, and
            // GetString is 1-based, so GetString(1) returns its first string.
            Assert.Equal("WObj", call.FindToken(RasToken.TokenType.RequiredArgument, 2).GetString(1));
            Assert.Throws<ApplicationException>(() => call.Tokens[1].GetString(3));
            // Index 3 is past the token's two strings, and GetString() with no index throws on
            // this two-string token, while it worked above on the one-string PERS token.
            Assert.Throws<ApplicationException>(() => call.Tokens[1].GetString());
        }

        [Fact]
        public void ArgumentValuesFollowTheArgumentType()
        {
            var argument = Token(RasToken.TokenType.RequiredArgument, "ToPoint", "p10");
            // Before ArgType is set the value is null. atOther, atName and atLiteral all return
            // the second string, p10, and atUnknown gives null again.
            Assert.Null(argument.GetArgumentValue("robtarget"));
            foreach (var type in new[] { RasToken.ArgumentType.atOther, RasToken.ArgumentType.atName, RasToken.ArgumentType.atLiteral })
            {
                argument.ArgType = type;
                Assert.Equal("p10", argument.GetArgumentValue("robtarget"));
            }
            argument.ArgType = RasToken.ArgumentType.atUnknown;
            Assert.Null(argument.GetArgumentValue("robtarget"));
            var flag = Token(RasToken.TokenType.OptionalArgument, "Conc");
            flag.ArgType = RasToken.ArgumentType.atOther;
            // An optional argument holding only its name, like a switch, yields an empty string
            // rather than null.
            Assert.Equal(string.Empty, flag.GetArgumentValue("switch"));
        }

        [Fact]
        public void DataIdsGiveUrlsOfDataModuleOrGlobalName()
        {
            // An empty task and module give /RAPID/name, an empty data name gives the module URL,
            // and all three parts give the full path.
            Assert.Equal("/RAPID/p1", (string)new RasDataId("", "", "p1").ToUrl());
            Assert.Equal("/RAPID/T_ROB1/M1", (string)new RasDataId("T_ROB1", "M1", "").ToUrl());
            Assert.Equal("/RAPID/T_ROB1/M1/p1", (string)new RasDataId("T_ROB1", "M1", "p1").ToUrl());
        }
    }
}
