using ABB.Robotics.RobotStudio;
using RobotStudio.API.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Instance of a sync engine.
    /// </summary>
    internal class RasEngine
    {
        /// <summary>
        /// Last sentence which failed insertion, replacing or deletion.
        /// </summary>
        private RasSentence _sntFail;

        /// <summary>
        /// Message collection to write warnings and errors to.
        /// </summary>
        private RasLogMessageCollection _logMessages;

        private readonly IRasSerializer _rapidSerializer;
        private readonly IRasSerializer _stationSerializer;

        /// <summary>
        /// Engine constructor
        /// </summary>
        public RasEngine(IRasSerializer rapidSerializer, IRasSerializer stationSerializer)
        {
            _rapidSerializer = rapidSerializer;
            _stationSerializer = stationSerializer;
        }

        /// <summary>
        /// Sync a RAPID routine between a controller and a station.
        /// </summary>
        /// <param name="routine">Routine description</param>
        /// <param name="cmIsMaster">If true, sync will be done from station to RAPID instance, otherwise the routine is synced from the RAPID instance to the station</param>
        public async Task<bool> SyncRoutineAsync(RasRoutineId routine, bool cmIsMaster, RasLogMessageCollection logMessages, ProgressNotification progressDelegate, double progressStart, double progressEnd)
        {
            this._logMessages = logMessages;
            // Progress is split into four equal steps: station serialization, controller
            // serialization, data sync and instruction sync.
            double progressPerStep = (progressEnd - progressStart) / 4d;
            double curProgress = progressStart;
            if (progressDelegate != null)
                progressDelegate(curProgress);
            RasSeriesContainer ssc = _stationSerializer.SerializePath(routine);
            if(progressDelegate != null) progressDelegate(curProgress += progressPerStep);
            RasSeriesContainer rsc = _rapidSerializer.SerializePath(routine);
            if (progressDelegate != null) progressDelegate(curProgress += progressPerStep);

            //The master datastore is the one base of the sync, tar is the other and will be changed to have
            //the same content as the mast data store. 
            IRasInstructionSeries mIS = cmIsMaster ? ssc.InstructionSeries : rsc.InstructionSeries;
            IRasInstructionSeries tIS = cmIsMaster ? rsc.InstructionSeries : ssc.InstructionSeries;
            IRasDataSeries mDS = cmIsMaster ? ssc.DataSeries : rsc.DataSeries;
            IRasDataSeries tDS = cmIsMaster ? rsc.DataSeries : ssc.DataSeries;
            //Dictionary for RobtargetCoupling
            var robtargetScopeChangedMap = new Dictionary<object, object>();
            tDS.InitLogMessages(_logMessages);
            mDS.InitLogMessages(_logMessages);
            tDS.InitRobtargetScopeChangedMap(robtargetScopeChangedMap);
            mDS.InitRobtargetScopeChangedMap(robtargetScopeChangedMap);
            // Data is synced first, and instructions are synced only if it succeeds.
            bool ok = await SyncDataAsync(tDS, mDS);
            if (progressDelegate != null) progressDelegate(curProgress += progressPerStep);
            if (ok)
            {
                tIS.InitLogMessages(_logMessages);
                mIS.InitLogMessages(_logMessages);
                ok = await SyncInstructionsAsync(tIS, mIS);
                if (progressDelegate != null) progressDelegate(curProgress += progressPerStep);
            }
            //ensure correct values on instructions' bool and int fields
            tDS.EnsureRobTargetData(robtargetScopeChangedMap);
            robtargetScopeChangedMap.Clear();
            return ok;
        }

        /// <summary>
        /// Sync a data declaration.
        /// </summary>
        /// <param name="rData">Data declaration description</param>
        /// <param name="cmIsMaster">If true, sync will be done from station to RAPID instance, otherwise the data is synced from the RAPID instance to the station</param>
        public Task<bool> SyncData(RasDataId rData, bool cmIsMaster, RasLogMessageCollection logMessages)
        {
            this._logMessages = logMessages;
            IRasDataSeries stationSeries = _stationSerializer.SerializeData(rData);
            IRasDataSeries rapidSeries = _rapidSerializer.SerializeData(rData);
            IRasDataSeries masterSeries = cmIsMaster ? stationSeries : rapidSeries;
            IRasDataSeries targetSeries = cmIsMaster ? rapidSeries : stationSeries;

            // Log messages are attached only when a collection is given, unlike the routine sync,
            // which always attaches them.
            if (logMessages != null)
            {
                targetSeries.InitLogMessages(logMessages);
                masterSeries.InitLogMessages(logMessages);
            }

            var robtargetScopeChangedMap = new Dictionary<object, object>();
            targetSeries.InitRobtargetScopeChangedMap(robtargetScopeChangedMap);
            masterSeries.InitRobtargetScopeChangedMap(robtargetScopeChangedMap);
            return SyncDataAsync(targetSeries, masterSeries);
        }

        /// <summary>
        /// Engine algorithm for sentence matching.
        /// </summary>
        /// <param name="masterSentences">The master sentence collection</param>
        /// <param name="targetSentences">The target sentence collection</param>
        /// <param name="m2t">Master to target matching table</param>
        /// <param name="t2m">Target to master matching table</param>
        /// <remarks>
        /// Current implementation is blunt, it try matching a master sentence to ANY target sentence,
        /// better would be to match as close to where the sentences are found on the target instance.
        /// Since this operation it time critical it would be good with somewaht of a speedup algorithm.
        /// 
        /// As of current design the algorithm has no prejudice towards using VALID match or matches
        /// that is closer to target instance. Preferably we should first check if there is VALID neighborhood
        /// match to use and drop off to a full search. Using the second best match for the whole table will in 
        /// best case result in a sub optimal sync meaning bigger delta between what RAPID instance and station
        /// sentences have in common.
        /// 
        /// </remarks>
        private void MatchSet(RasSentenceCollection masterSentences, RasSentenceCollection targetSentences,
           out int[] m2t, out int[] t2m)
        {
            // Greedy matching: the highest-scoring pairs are taken first and each master and
            // target is used at most once; -1 marks unmatched.
            int nMaster = masterSentences.Count;
            int nTarget = targetSentences.Count;

            // init result arrays
            m2t = Enumerable.Repeat(-1, nMaster).ToArray();
            t2m = Enumerable.Repeat(-1, nTarget).ToArray();

            // The candidate list holds nMaster * nTarget entries, so memory grows with the product
            // of the two sizes.
            List<CMtv> vecMtv = new List<CMtv>(nMaster * nTarget);

            // init matching matrix
            RasMatrix<int> mtxSim = new RasMatrix<int>();
            RasCosts.InitSimilarityMatrix(mtxSim, targetSentences, masterSentences);

            // calc
            for (int mas = 0; mas < nMaster; mas++)
            {
                for (int tar = 0; tar < nTarget; tar++)
                {
                    CMtv candidate;
                    candidate.m_mix = mas;
                    candidate.m_tix = tar;
                    // The matrix is indexed target first, so the indices are swapped here.
                    candidate.m_value = mtxSim[tar, mas];
                    vecMtv.Add(candidate);
                }
            }

            // sort
            int notFoundRuns = 5 + Math.Max(nTarget, nMaster);
            List<CMtv> rem = null;
            for (int k = 0; vecMtv.Count > 0 && k++ < notFoundRuns; vecMtv = rem)
            {
                // Each round looks at no more candidates than the largest possible number of
                // pairs.
                int loopUntil = Math.Min(Math.Min(nTarget, nMaster), vecMtv.Count);
                // sort vector descending
                vecMtv = vecMtv.AsParallel().OrderByDescending(m => m.m_value).ToList();

                // takle topmost errors up to min(nTarget, nMaster) in size (i.e. maximum possible sync length)
                for (int l = 0; l < loopUntil; l++)
                {
                    CMtv bv = vecMtv[l];

                    // if match has error below threshold, accept
                    if ((t2m[bv.m_tix] == -1) && (m2t[bv.m_mix] == -1) && bv.m_value > 0)
                    {
                        m2t[bv.m_mix] = bv.m_tix;
                        t2m[bv.m_tix] = bv.m_mix;
                    }
                }

                // table of rest elements
                rem = new List<CMtv>();

                //add rest
                for (int t = loopUntil; t < vecMtv.Count; t++)
                {
                    CMtv bv = vecMtv[t];

                    // keep candidates whose master and target are both still unmatched
                    if ((t2m[bv.m_tix] == -1) && (m2t[bv.m_mix] == -1) && bv.m_value > 0)
                    {
                        rem.Add(bv);
                    }
                }
            }
        }

        /// <summary>
        /// Sync instruction series.
        /// </summary>
        /// <param name="targetSeries">The target series</param>
        /// <param name="masterSeries"> The master series</param>
        /// <returns>True if the sync was successfull</returns>
        /// <seealso cref="RasTrellis"/>
        private async Task<bool> SyncInstructionsAsync(IRasInstructionSeries targetSeries, IRasInstructionSeries masterSeries)
        {
            // collect sentences
            RasSentenceCollection targetSentences = await targetSeries.GetSentencesAsync();
            RasSentenceCollection masterSentences = await masterSeries.GetSentencesAsync();

            // Leaves one equal sentence at each end, so the edits still have a neighbour to anchor
            // against.
            TrimSentences(targetSentences, masterSentences);

            // collect matching vectors
            RasTrellis trell = new RasTrellis();

            await
                Task.Run(() =>
                    {
                        trell.Init(targetSentences, masterSentences, false);
                        trell.Calculate();
                    });

            await targetSeries.BeginEditAsync(masterSentences.Attributes);
            // Deletes run first and replacements last, and each later step runs only if the one
            // before succeeded.
            bool ok = DeleteSentences(targetSeries, targetSentences, trell.AtoB.ToArray())
                      && await InsertInstructionSentencesAsync(targetSeries, targetSentences, masterSentences, trell.BtoA.ToArray())
                      && await ReplaceSentencesAsync(targetSeries, targetSentences, masterSentences, trell.AtoB.ToArray());
            // FinishEdit is called even when a step fails, so an edit begun is always closed.
            targetSeries.FinishEdit();
            return ok;
        }

        /// <summary>
        /// Sync data series.
        /// </summary>
        /// <param name="targetSeries">The target series</param>
        /// <param name="masterSeries"> The master series</param>
        /// <returns>True if the sync was successfull</returns>
        private async Task<bool> SyncDataAsync(IRasDataSeries targetSeries, IRasDataSeries masterSeries)
        {
            // collect sentences
            RasSentenceCollection targetSentences = await targetSeries.GetSentencesAsync();
            RasSentenceCollection masterSentences = await masterSeries.GetSentencesAsync();
            TrimSentences(targetSentences, masterSentences);
            int[] m2t = null;
            int[] t2m = null;
            await Task.Run(() => MatchSet(masterSentences, targetSentences, out m2t, out t2m));

            await targetSeries.BeginEditAsync(masterSentences.Attributes);
            // Data is matched by MatchSet rather than the trellis; the same delete, insert,
            // replace order applies.
            bool ok = DeleteSentences(targetSeries, targetSentences, t2m)
                      && await InsertDataSentencesAsync(targetSeries, masterSentences, m2t)
                      && await ReplaceSentencesAsync(targetSeries, targetSentences, masterSentences, t2m);
            targetSeries.FinishEdit();
            return ok;
        }

        /// <summary>
        /// Trims the equal sentences beginning and end of the masters and targets collections
        /// Does not trim the all of the sentences, keeps two similar on both.
        /// </summary>
        /// <param name="targetSentences">Sentence collection</param>
        /// <param name="masterSentences">Sentence collection</param>
        private void TrimSentences(RasSentenceCollection targetSentences, RasSentenceCollection masterSentences)
        {
            //trim start
            int minCount = Math.Min(targetSentences.Count, masterSentences.Count);
            int trimat = 0;
            // Counts how many leading sentences are equal on both sides.
            while ((trimat < minCount) && targetSentences[trimat].Equals(masterSentences[trimat]))
                trimat++;

            if(trimat > 1)
            {
                // Removes all but the last equal leading sentence; e.g. three equal leading
                // sentences leave one.
                targetSentences.RemoveRange(0, trimat-1);
                masterSentences.RemoveRange(0, trimat-1);
            }
            //trim end
            minCount = Math.Min(targetSentences.Count, masterSentences.Count);
            int tarCnt = targetSentences.Count;
            int masCnt = masterSentences.Count;
            trimat = 0;
            // Counts trailing equal sentences after the leading trim, so the two counts cannot
            // overlap.
            while ((trimat < minCount) && targetSentences[tarCnt - trimat - 1].Equals(masterSentences[masCnt - trimat - 1]))
                trimat++;
            if(trimat > 1)
            {
                // Keeps the first of the trailing equal run; e.g. with 10 sentences and 3 equal at
                // the end, indexes 8 and 9 are removed.
                targetSentences.RemoveRange(tarCnt - trimat + 1, trimat-1);
                masterSentences.RemoveRange(masCnt - trimat + 1, trimat-1);
            }
        }

        /// <summary>
        /// Insert argument sentences into a target series.
        /// </summary>
        /// <param name="targetSeries">Target series</param>
        /// <param name="targetSentences">Target sentences</param>
        /// <param name="masterSentences">Master sentences</param>
        /// <param name="m2t">Master to target matching table</param>
        /// <returns>True if the sync was successfull</returns>
        private async Task<bool> InsertInstructionSentencesAsync(IRasInstructionSeries targetSeries, RasSentenceCollection targetSentences, RasSentenceCollection masterSentences, int[] m2t)
        {
            int nMaster = masterSentences.Count;
            int nTarget = targetSentences.Count;

            // temporary array to calculate insertion positions
            int[] next = new int[nMaster];

            // calc next references (inserting from back to master needs one pass)
            int n = nTarget;
            for (int i = nMaster - 1; i >= 0; i--)
            {
                next[i] = n; // n has next valid index
                int x = m2t[i];
                if (x >= 0)
                    n = x;
            }

            bool ok = true;
            // Insertions are bracketed by BeginSync and EndSync, which are called in matched
            // pairs.
            TaskHelper.BeginSync();
            for (int mix = 0; (mix < nMaster) && ok; mix++)
            {
                if (m2t[mix] == -1)
                {
                    int n2 = next[mix];
                    // A master with a matched successor is inserted before that target, which
                    // keeps master order; otherwise it is appended.
                    if (n2 < nTarget)
                    {
                        ok = targetSeries.InsertSentenceBefore(targetSentences[n2], masterSentences[mix]);
                    }
                    else
                    {
                        ok = await targetSeries.InsertSentenceAsync(masterSentences[mix]);
                    }

                    if (!ok)
                        _sntFail = masterSentences[mix];
                }
            }
            TaskHelper.EndSync();

            return ok;
        }

        /// <summary>
        /// Insert argument sentences into a target series.
        /// </summary>
        /// <param name="targetSeries">Target series</param>
        /// <param name="masterSentences">Master sentences</param>
        /// <param name="m2t">Master to target matching table</param>
        /// <returns>True if the sync was successfull</returns>
        private async Task<bool> InsertDataSentencesAsync(IRasDataSeries targetSeries, RasSentenceCollection masterSentences, int[] m2t)
        {
            int nMaster = masterSentences.Count;

            bool ok = true;

            for (int mix = 0; (mix < nMaster) && ok; mix++)
            {
                if (m2t[mix] == -1)
                {
                    // Data declarations are always appended, since their order is not kept.
                    ok = await targetSeries.InsertSentenceAsync(masterSentences[mix]);

                    if (!ok)
                        _sntFail = masterSentences[mix];
                }
            }

            return ok;
        }

        /// <summary>
        /// Delete target sentences.
        /// </summary>
        /// <param name="targetSeries">Target series</param>
        /// <param name="targetSentences">Target series sentences</param>
        /// <param name="t2m">Target to master matching table</param>
        /// <returns>True if the sync was successfull</returns>
        private bool DeleteSentences(IRasSeries targetSeries, RasSentenceCollection targetSentences, int[] t2m)
        {
            bool ok = true;

            // Deletes every target sentence that has no master match, stopping at the first
            // failure.
            for (int numTar = targetSentences.Count, tix = 0; (tix < numTar) && ok; tix++)
            {
                if (t2m[tix] == -1)
                {
                    ok = targetSeries.DeleteSentence(targetSentences[tix]);

                    if (!ok)
                        _sntFail = targetSentences[tix];
                }
            }

            return ok;
        }


        /// <summary>
        /// Replace target sentences.
        /// </summary>
        /// <param name="targetSeries">Target series</param>
        /// <param name="targetSentences">Target series sentences</param>
        /// <param name="masterSentences">Master series sentences</param>
        /// <param name="tar2mas">Target to master matching table</param>
        /// <returns>True if the sync was successfull</returns>
        private async Task<bool> ReplaceSentencesAsync(IRasSeries targetSeries, RasSentenceCollection targetSentences, RasSentenceCollection masterSentences, int[] tar2mas)
        {
            if (tar2mas.Length == 0)
                return true;

            bool ok = true;

            for (int numTar = targetSentences.Count, tix = 0; (tix < numTar) && ok; tix++)
            {
                int mix = tar2mas[tix];

                // Only matched pairs that differ are edited; token replacement is tried before
                // replacing the whole sentence.
                if ((mix >= 0) && !targetSentences[tix].Equals(masterSentences[mix]))
                {
                    if (!await ReplaceTokensAsync(targetSeries, targetSentences[tix], masterSentences[mix]))
                    {
                        // If the whole replace fails, the sentence is inserted and deleted
                        // separately as a fallback.
                        ok = await targetSeries.ReplaceSentenceAsync(targetSentences[tix], masterSentences[mix]);

                        if (!ok)
                        {
                            IRasInstructionSeries iSeries = targetSeries as IRasInstructionSeries;
                            if (iSeries != null)
                            {
                                // For instructions the new sentence is inserted before the old one
                                // so it keeps its place; a failed delete also fails the replace.
                                ok = iSeries.InsertSentenceBefore(targetSentences[tix], masterSentences[mix]);
                                ok &= iSeries.DeleteSentence(targetSentences[tix]);
                            }
                            else
                            {
                                // For data the order is delete then append, since position does
                                // not matter; nothing is appended when the delete fails.
                                ok = targetSeries.DeleteSentence(targetSentences[tix])
                                    && await targetSeries.InsertSentenceAsync(masterSentences[mix]);
                            }

                            if (!ok)
                                _sntFail = masterSentences[mix];
                        }
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Replace target series tokens in a sentence.
        /// </summary>
        /// <param name="targetSeries">Target series</param>
        /// <param name="targetSentence">A target series sentence</param>
        /// <param name="masterSentence">A master series sentence</param>
        /// <returns>True if all tokens could be replaced. False if there is a token count mismatch or any compatibility issues.</returns>
        private async Task<bool> ReplaceTokensAsync(IRasSeries targetSeries, RasSentence targetSentence,
            RasSentence masterSentence)
        {
            int numTok = targetSentence.Tokens.Count;

            // Tokens can be swapped one by one only when both sentences have the same count and
            // every position is compatible.
            if (masterSentence.Tokens.Count != numTok)
                return false;

            // All positions are checked before any edit, so an incompatible pair leaves the
            // sentence unchanged.
            for (int tix = 0; tix < numTok; tix++)
            {
                if (!RasCommon.IsCompatible(targetSentence.Tokens[tix], masterSentence.Tokens[tix]))
                    return false;
            }

            for (int tix = 0; tix < numTok; tix++)
            {
                if (!RasCommon.Equal(targetSentence.Tokens[tix], masterSentence.Tokens[tix]))
                {
                    if (!await targetSeries.ReplaceTokenAsync(targetSentence.Tokens[tix], masterSentence.Tokens[tix]))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A candidate match between a master and a target sentence with its similarity value.
        /// </summary>
        private struct CMtv
        {
            public int m_mix;
            public int m_tix;
            public int m_value;
        }
    }
}
