/*
 * Unit tests for the sync engine and its alignment trellis, run on in-memory series rather than a
 * station. RecordingSerializer gives the engine two RecordingSeries, one for data and one for
 * instructions. The engine reads sentences from them through GetSentencesAsync, and every edit it
 * requests is logged as a string in Edits, so tests can assert on the exact order of edits. S
 * builds sentences from a "Type:strings" shorthand, and Move and Robtarget build the two sentence
 * shapes being compared. Align drives RasTrellis directly and prints its index maps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.Services.RapidSync;
using Xunit;

namespace RapidSync.Tests
{
    /// <summary>A series that holds given sentences and records the edits the engine asks of it.</summary>
    internal class RecordingSeries : IRasInstructionSeries, IRasDataSeries
    {
        /// <summary>
        /// GetSentencesAsync hands out this same collection, so anything the engine does to it
        /// during a sync is visible here afterwards; the trim test relies on that.
        /// </summary>
        public readonly RasSentenceCollection Sentences = new RasSentenceCollection();
        public readonly List<string> Edits = new List<string>();
        /// <summary>
        /// AcceptTokens and AcceptSentences are returned by ReplaceTokenAsync and
        /// ReplaceSentenceAsync. Setting one to false makes that edit report refusal, but the edit
        /// is still logged.
        /// </summary>
        public bool AcceptTokens = true;
        public bool AcceptSentences = true;

        public RecordingSeries(params RasSentence[] sentences)
        {
            Sentences.AddRange(sentences);
        }

        public Task<RasSentenceCollection> GetSentencesAsync() { return Task.FromResult(Sentences); }
        /// <summary>
        /// Delete and both inserts always report success, so only the two replace calls can be
        /// refused.
        /// </summary>
        public bool DeleteSentence(RasSentence old) { Edits.Add("delete " + old); return true; }
        public Task<bool> InsertSentenceAsync(RasSentence s) { Edits.Add("insert " + s); return Task.FromResult(true); }
        public bool InsertSentenceBefore(RasSentence old, RasSentence s) { Edits.Add("insert " + s + " before " + old); return true; }
        public Task<bool> ReplaceSentenceAsync(RasSentence old, RasSentence s) { Edits.Add("replace " + old + " by " + s); return Task.FromResult(AcceptSentences); }
        public Task<bool> ReplaceTokenAsync(RasToken old, RasToken t) { Edits.Add("token " + old + " by " + t); return Task.FromResult(AcceptTokens); }
        /// <summary>
        /// The edit session, log and robtarget hooks do nothing, so only the edit calls leave a
        /// trace in Edits.
        /// </summary>
        public Task BeginEditAsync(List<string> attribs) { return Task.CompletedTask; }
        public void FinishEdit() { }
        public void InitLogMessages(RasLogMessageCollection logMessages) { }
        public void EnsureRobTargetData(Dictionary<object, object> robTargetMap) { }
        public void InitRobtargetScopeChangedMap(Dictionary<object, object> robTargetMap) { }
    }

    internal class RecordingSerializer : IRasSerializer
    {
        public RecordingSeries Data = new RecordingSeries();
        public RecordingSeries Instructions = new RecordingSeries();

        /// <summary>
        /// Every routine id gets the same pair of series, so path syncs always edit Instructions
        /// and data syncs always edit Data.
        /// </summary>
        public RasSeriesContainer SerializePath(RasRoutineId routineId) { return new RasSeriesContainer(Data, Instructions); }
        public IRasDataSeries SerializeData(RasDataId rData) { return Data; }
    }

    public class EngineTests
    {
        /// <summary>A sentence from tokens written "Type:string string ...".</summary>
        internal static RasSentence S(params string[] tokens)
        {
            var sentence = new RasSentence();
            foreach (string token in tokens)
            {
                // Splitting with a count of 2 cuts at the first colon only, so values that contain
                // colons survive intact. The left part must name a TokenType, and the rest is
                // split on spaces into the token's strings. For example, "RequiredArgument:ToPoint
                // p10" gives a RequiredArgument token with the strings ToPoint and p10.
                string[] parts = token.Split(new[] { ':' }, 2);
                var t = new RasToken((RasToken.TokenType)System.Enum.Parse(typeof(RasToken.TokenType), parts[0]));
                t.Strings.AddRange(parts[1].Split(' '));
                sentence.Tokens.Add(t);
            }
            return sentence;
        }

        internal static RasSentence Move(string point, string speed = "v100")
        {
            // A MoveL with four required arguments where only the point and the speed vary, so two
            // moves that differ in speed differ in exactly one token.
            return S("PathInstruction:MoveL", "RequiredArgument:ToPoint " + point, "RequiredArgument:Speed " + speed, "RequiredArgument:Zone z10", "RequiredArgument:Tool tool0");
        }

        private static RasSentence Robtarget(string name, string value)
        {
            // A global CONST robtarget declaration in T_ROB1/MainModule where only the name and
            // the value vary.
            return S("DataName:" + name, "DataType:robtarget", "Const:CONST", "Value:" + value, "Block:GLOBAL T_ROB1 MainModule");
        }

        private static async Task<List<string>> Sync(RecordingSerializer target, RecordingSerializer master)
        {
            var engine = new RasEngine(target, master);
            // The sync of Path_10 must itself report success; the caller then inspects the
            // target's instruction edits.
            Assert.True(await engine.SyncRoutineAsync(new RasRoutineId("T_ROB1", "MainModule", "Path_10"), true, new RasLogMessageCollection(), null, 0, 1));
            return target.Instructions.Edits;
        }

        [Fact]
        public async Task MatchSetPairsChangedDeclarationsWithTheirOldVersions()
        {
            var target = new RecordingSerializer();
            // The target lists p20 before p10, the master lists them the other way round, and each
            // value differs in its last number. The expected edits follow target order, p20 first,
            // which shows that declarations are paired by name rather than by position.
            target.Data.Sentences.AddRange(new[] { Robtarget("p20", "[[9,8,7],[6,5,4]]"), Robtarget("p10", "[[1,2,3],[4,5,6]]") });
            var master = new RecordingSerializer();
            master.Data.Sentences.AddRange(new[] { Robtarget("p10", "[[1,2,3],[4,5,7]]"), Robtarget("p20", "[[9,8,7],[6,5,3]]") });

            // Only p10 is requested, yet both changed declarations receive a Value token edit.
            // Each edit is printed as its token text, Type:[strings].
            Assert.True(await new RasEngine(target, master).SyncData(new RasDataId("T_ROB1", "MainModule", "p10"), true, null));

            Assert.Equal(new[] { "token Value:[[[9,8,7],[6,5,4]]] by Value:[[[9,8,7],[6,5,3]]]", "token Value:[[[1,2,3],[4,5,6]]] by Value:[[[1,2,3],[4,5,7]]]" },
                target.Data.Edits);
        }

        [Fact]
        public async Task TrimSentencesKeepsOneEqualSentenceAtEachEnd()
        {
            var target = new RecordingSerializer();
            target.Instructions.Sentences.AddRange(new[] { Move("p1"), Move("p2"), Move("p3"), Move("p4"), Move("p5") });
            var master = new RecordingSerializer();
            // Only the third move differs, in its speed. After the sync both collections have lost
            // p1 and p5, keeping one equal sentence on each side of the changed one.
            master.Instructions.Sentences.AddRange(new[] { Move("p1"), Move("p2"), Move("p3", "v500"), Move("p4"), Move("p5") });

            await Sync(target, master);

            Assert.Equal(new[] { Move("p2").ToString(), Move("p3").ToString(), Move("p4").ToString() }, target.Instructions.Sentences.Select(s => s.ToString()));
            Assert.Equal(new[] { Move("p2").ToString(), Move("p3", "v500").ToString(), Move("p4").ToString() }, master.Instructions.Sentences.Select(s => s.ToString()));
        }

        [Fact]
        public async Task RefusedTokenReplacementFallsBackToTheSentence()
        {
            var target = new RecordingSerializer();
            target.Instructions.Sentences.Add(Move("p1"));
            // When token replacement is refused, the engine falls back to replacing the whole
            // sentence, and that is the last edit logged.
            target.Instructions.AcceptTokens = false;
            var master = new RecordingSerializer();
            master.Instructions.Sentences.Add(Move("p1", "v500"));

            Assert.Equal("replace " + Move("p1") + " by " + Move("p1", "v500"), (await Sync(target, master)).Last());

            target.Instructions.Edits.Clear();
            target.Instructions.AcceptSentences = false;
            // With both replace kinds refused, the engine inserts the new sentence before the old
            // one and then deletes the old one. Skip(2) passes over the refused token edit and the
            // refused sentence replace that are logged first.
            Assert.Equal(new[] { "insert " + Move("p1", "v500") + " before " + Move("p1"), "delete " + Move("p1") }, (await Sync(target, master)).Skip(2));
        }

        private static readonly RasSentence Home = S("PathInstruction:MoveAbsJ", "RequiredArgument:ToJointPos home", "RequiredArgument:Speed v1000", "RequiredArgument:Zone fine", "RequiredArgument:Tool tool0");
        private static readonly RasSentence Signal = S("PathInstruction:SetDO", "RequiredArgument:Signal do1", "RequiredArgument:Value 1");
        /// <summary>
        /// Home, Signal and Call are three different kinds of sentence; Call is a path call, not an
        /// instruction.
        /// </summary>
        private static readonly RasSentence Call = S("PathCall:Path_20");

        /// <summary>
        /// Prints AtoB and BtoA comma-joined, separated by "/". Each entry is the index of the
        /// matching sentence on the other side, or -1 when the sentence is unmatched.
        /// </summary>
        private static string Align(RasSentence[] target, RasSentence[] master)
        {
            var trellis = new RasTrellis();
            var t = new RasSentenceCollection();
            t.AddRange(target);
            var m = new RasSentenceCollection();
            m.AddRange(master);
            trellis.Init(t, m, false);
            trellis.Calculate();
            return string.Join(",", trellis.AtoB) + "/" + string.Join(",", trellis.BtoA);
        }

        [Fact]
        public void TrellisAlignsInsertedDeletedAndChangedSentences()
        {
            // Target [Home, Signal] against master [Home, Move, Signal] gives AtoB 0,2, because
            // Signal maps to master index 2. It gives BtoA 0,-1,1, because the inserted Move has
            // no partner.
            Assert.Equal("0,2/0,-1,1", Align(new[] { Home, Signal }, new[] { Home, Move("p10"), Signal }));
            Assert.Equal("0,-1,1/0,2", Align(new[] { Home, Move("p10"), Signal }, new[] { Home, Signal }));
            // A move and a path call are never paired, so both are -1, while Home and Signal still
            // map across at indices 0 and 2.
            Assert.Equal("0,-1,2/0,-1,2", Align(new[] { Home, Move("p10"), Signal }, new[] { Home, Call, Signal }));
            Assert.Equal("0,1,2/0,1,2", Align(new[] { Home, Move("p10"), Signal }, new[] { Home, Move("p10", "v500"), Signal }));
            // An empty side gives an empty map, and every sentence on the other side gets -1.
            Assert.Equal("/-1,-1", Align(new RasSentence[0], new[] { Home, Signal }));
            Assert.Equal("-1,-1/", Align(new[] { Home, Signal }, new RasSentence[0]));
        }
    }
}
