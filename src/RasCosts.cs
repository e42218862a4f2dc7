/*
 * Scores how alike each target sentence is to each master sentence and writes the scores into a
 * matrix that RasEngine.MatchSet ranks to pair sentences. Sentences are first copied into nested
 * character arrays. Each target row is then computed in parallel, with string costs adding up to
 * token costs and token costs to sentence costs, all measured from the target side. Finally, each
 * row's costs are turned into similarities relative to that row's average.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.RapidSync
{
    internal static class RasCosts
    {
        private struct CostsString
        {
            public Char[] Chars;
        }

        private struct CostsToken
        {
            public CostsString[] Strings;
        }

        private struct CostsSentence
        {
            public CostsToken[] Tokens;
        }

        internal static void InitSimilarityMatrix(RasMatrix<int> mtxSim, RasSentenceCollection vecTar,
            RasSentenceCollection vecMas)
        {
            int rows = vecTar.Count;
            int cols = vecMas.Count;

            List<CostsSentence> targetSentences = ConvertSentenceCollection(vecTar);
            List<CostsSentence> masterSentences = ConvertSentenceCollection(vecMas);
            mtxSim.CreateMatrix(rows, cols);
            // Skipping the work when there are no master sentences avoids dividing by cols; the
            // matrix is still created.
            if (cols > 0)
            {
                // Each iteration writes only its own row t, so no two iterations write the same
                // cell.
                Parallel.For(0, rows, t =>
                    {
                        int colSummary = 0;
                        for (int m = 0; m < cols; m++)
                        {
                            int value = Cost(targetSentences[t], masterSentences[m]);
                            colSummary += value;
                            mtxSim[t, m] = value;
                        }
                        // Similarity is 1 plus the row's integer average cost, minus the cost, so
                        // a value above zero means cheaper than about average. Costs 2, 4, 9 give
                        // maxDiff 6 and similarities 4, 2, -3, and MatchSet only accepts values
                        // above zero.
                        int maxDiff = 1 + (colSummary / cols);
                        for (int m = 0; m < cols; m++)
                        {
                            mtxSim[t, m] = maxDiff - mtxSim[t, m];
                        }
                    });
            }
        }

        private static List<CostsSentence> ConvertSentenceCollection(RasSentenceCollection vecTar)
        {
            List<CostsSentence> sentencesConverted = new List<CostsSentence>();
            for (int a = 0; a < vecTar.Count; a++)
            {
                CostsSentence s = new CostsSentence
                {
                    Tokens = new CostsToken[vecTar[a].Tokens.Count]
                };
                // The struct is added to the list before it is filled; this still works because
                // Tokens is an array reference shared with the copy in the list.
                sentencesConverted.Add(s);
                for (int b = 0; b < vecTar[a].Tokens.Count; b++)
                {
                    CostsToken tok = new CostsToken
                    {
                        Strings = new CostsString[vecTar[a].Tokens[b].Strings.Count]
                    };
                    s.Tokens[b] = tok;
                    for (int z = 0; z < vecTar[a].Tokens[b].Strings.Count; z++)
                    {
                        CostsString str = new CostsString()
                        {
                            Chars = vecTar[a].Tokens[b].Strings[z].ToCharArray()
                        };
                        tok.Strings[z] = str;
                    }
                }
            }
            return sentencesConverted;
        }

        private static int Cost(Char[] strTarget, Char[] strMaster)
        {
            int numTarChr = strTarget.Length;
            int numMasChr = strMaster.Length;
            int minLen = Math.Min(numTarChr, numMasChr);
            int firstChr = 0;
            while ((firstChr < minLen) && (strTarget[firstChr] == strMaster[firstChr]))
            {
                firstChr++;
            }

            int lastChr = 0;
            while ((lastChr < minLen) && (strTarget[numTarChr - lastChr - 1] == strMaster[numMasChr - lastChr - 1]))
            {
                lastChr++;
            }

            // Cost is the target length minus the longer of the common prefix and the common
            // suffix, plus 1. "p10" against "p20" shares prefix "p" and suffix "0", so the cost is
            // 1 + 3 - 1 = 3, while identical strings cost 1.
            return 1 + numTarChr - Math.Max(firstChr, lastChr);
        }

        private static int Cost(Char[] strTarget)
        {
            return strTarget.Length;
        }

        private static int Cost(CostsToken tokTarget, CostsToken tokMaster)
        {
            int nMasStr = tokMaster.Strings.Length;
            int nTarStr = tokTarget.Strings.Length;
            int cost = 0;

            for (int z = 0; z < nTarStr; z++)
            {
                // Target strings with no counterpart in the master cost their full length, and
                // extra master strings add nothing, so costs are not symmetric.
                cost += z < nMasStr ? Cost(tokTarget.Strings[z].Chars, tokMaster.Strings[z].Chars) : Cost(tokTarget.Strings[z].Chars);
            }

            return cost;
        }

        private static int Cost(CostsToken tokTarget)
        {
            int nTarStr = tokTarget.Strings.Length;
            int cost = 0;

            for (int z = 0; z < nTarStr; z++)
            {
                cost += Cost(tokTarget.Strings[z].Chars);
            }

            return cost;
        }

        private static int Cost(CostsSentence sntTarget, CostsSentence sntMaster)
        {
            int nMasTok = sntMaster.Tokens.Length;
            int nTarTok = sntTarget.Tokens.Length;
            int cost = 0;

            for (int z = 0; z < nTarTok; z++)
            {
                cost += z < nMasTok ? Cost(sntTarget.Tokens[z], sntMaster.Tokens[z]) : Cost(sntTarget.Tokens[z]);
            }

            return cost;
        }

    }
}
