/*
 * Turns per-word entity labels into a Correspondence record. GroupNers merges runs of words that
 * share a tag into entity strings and keeps their word indices, keyed by tag. PostprocessResults
 * takes the first entity of some tags directly. It finds others by their word distance from an
 * anchor entity, through the FindNearest helpers, which answer "Не найдено" when nothing lies
 * close enough. The first sender organization anchors the phone, INN, KPP, mail, location and an
 * attached date. Each addressee and sender anchors its own job title and organization, and the
 * first executor anchors its phone and email.
 */
using System.Text.RegularExpressions;

namespace Cyriren.AI.OCR.Correspondence {
    class NerProcessor
    {
        /// <summary>
        /// preds must give one label per word, aligned by index with inputWords.
        /// </summary>
        public Correspondence PostprocessResults(List<string> inputWords, List<string> preds)
        {
            var correspondence = new Correspondence();

            var (nerDict, nerWithIdx) = this.GroupNers(inputWords, preds);

            correspondence.SenderOrganization = nerDict.ContainsKey("ORG") && nerDict["ORG"].Count > 0
                ? nerDict["ORG"][0]
                : "Не найдено";

            // Without an ORG entity, word 0 becomes the anchor, so those searches measure from the
            // start of the text.
            var parentIdx = nerWithIdx.ContainsKey("ORG") && nerWithIdx["ORG"].Count > 0
                ? nerWithIdx["ORG"][0]
                : [0];

            // Only a date that starts within 9 words after the organization's last word is
            // appended in brackets.
            var closestDate = FindNearestEntity("DS", parentIdx, nerDict, nerWithIdx, distThresh: 10, direction: "forward");
            if (closestDate != "Не найдено")
                correspondence.SenderOrganization += $" [{closestDate}]";

            // The search window grows with text length but never drops below 20. For example, 50
            // words give max(10, 20) = 20 and 200 words give 40. With the default direction, both
            // sides are searched.
            correspondence.OrgPhone = FindNearestEntity("PHN", parentIdx, nerDict, nerWithIdx,
                distThresh: Math.Max((int)(0.2 * inputWords.Count), 20));

            // For example, 100 words give a window of max(40, 20) = 40 words.
            correspondence.Inn = FindNearestEntity("INN", parentIdx, nerDict, nerWithIdx,
                distThresh: Math.Max((int)(0.4 * inputWords.Count), 20));

            correspondence.Kpp = FindNearestEntity("KPP", parentIdx, nerDict, nerWithIdx,
                distThresh: Math.Max((int)(0.4 * inputWords.Count), 20));

            correspondence.OrgMail = FindNearestEntity("MAIL", parentIdx, nerDict, nerWithIdx,
                distThresh: Math.Max((int)(0.4 * inputWords.Count), 20));

            correspondence.Location = FindNearestEntity("LOC", parentIdx, nerDict, nerWithIdx,
                distThresh: Math.Max((int)(0.4 * inputWords.Count), 20));

            // Takes the first MN entity with every "№" removed and the ends trimmed.
            correspondence.SenderNumber = nerDict.ContainsKey("MN") && nerDict["MN"].Count > 0
                ? nerDict["MN"][0].Replace("№", "").Trim()
                : "Не найдено";

            correspondence.SenderDate = nerDict.ContainsKey("DS") && nerDict["DS"].Count > 0
                ? nerDict["DS"][0]
                : "Не найдено";

            correspondence.Addressee = [];

            // Three alternatives: a word followed by two initials, two initials followed by a
            // word, or three words separated by whitespace. The ADR text is uppercased before
            // matching.
            string fioPattern = @"([А-Яа-я\S]+\s*[А-Яа-я\w]\.\s*[А-Яа-я\w]\.)|([А-Яа-я\w]\.\s*[А-Яа-я\w]\.\s*[А-Яа-я\S]+)|([А-Яа-я\S]+\s+[А-Яа-я\S]+\s+[А-Яа-я\S]+)";
            var addressees = new List<(string name, List<int> idx)>();

            // Only ADR entities that match the name pattern become addressees.
            if (nerDict.ContainsKey("ADR"))
            {
                var adrList = nerDict["ADR"];
                // GroupNers appends to both dictionaries in the same step, so entry i here holds
                // the word indices of adrList[i].
                var adrWithIdx = nerWithIdx["ADR"];
                for (int i = 0; i < adrList.Count; i++)
                {
                    if (Regex.IsMatch(adrList[i].ToUpper(), fioPattern))
                        addressees.Add((adrList[i], adrWithIdx[i]));
                }
            }

            foreach (var (name, idx) in addressees)
            {
                var adr = new CorrespondenceAddressee();
                adr.Name = name;

                // The job title must end within 9 words before the addressee's first word, and the
                // organization within 4.
                adr.JobTitle = FindNearestEntity("JT", idx, nerDict, nerWithIdx,
                    distThresh: 10, direction: "backward");

                adr.Org = FindNearestEntity("ORG", idx, nerDict, nerWithIdx,
                    distThresh: 5, direction: "backward");

                correspondence.Addressee.Add(adr);
            }

            correspondence.Sender = new List<CorrespondenceSender>();

            var senders = new List<(string name, List<int> idx)>();

            // Every SND entity becomes a sender, without the name-pattern filter used for
            // addressees.
            if (nerDict.ContainsKey("SND"))
            {
                var sndList = nerDict["SND"];
                var sndWithIdx = nerWithIdx["SND"];
                for (int i = 0; i < sndList.Count; i++)
                {
                    senders.Add((sndList[i], sndWithIdx[i]));
                }
            }

            foreach (var (name, idx) in senders)
            {
                var snd = new CorrespondenceSender();
                snd.Name = name;

                snd.JobTitle = FindNearestEntity("JT", idx, nerDict, nerWithIdx,
                    distThresh: 10, direction: "backward");

                snd.Org = FindNearestEntity("ORG", idx, nerDict, nerWithIdx,
                    distThresh: 5, direction: "backward");

                correspondence.Sender.Add(snd);
            }

            if (nerDict.ContainsKey("EXR") && nerDict["EXR"].Count > 0)
                correspondence.Executor.Name = nerDict["EXR"][0];
            else
                correspondence.Executor.Name = "Не найдено";

            // These defaults stay in place when there is no executor entity.
            correspondence.Executor.Phone = "Не найдено";
            correspondence.Executor.Email = "Не найдено";

            if (nerDict.ContainsKey("EXR") && nerDict["EXR"].Count > 0)
            {
                // Only the first executor is used; its phone and email must start within 9 words
                // after it.
                var executorIdx = nerWithIdx["EXR"][0];

                correspondence.Executor.Phone = FindNearestEntity("PHN", executorIdx, nerDict, nerWithIdx,
                    distThresh: 10, direction: "forward");

                correspondence.Executor.Email = FindNearestEntity("MAIL", executorIdx, nerDict, nerWithIdx,
                    distThresh: 10, direction: "forward");
            }

            return correspondence;
        }

        /// <summary>
        /// Builds entities from the labels. The tag is the label without its two-character prefix,
        /// or "O" itself. A new entity starts when the tag changes or the label begins with "B-".
        /// For example, words [A, B, C, D] labelled [B-ORG, I-ORG, O, B-DS] give ORG "A B" [0, 1],
        /// O "C" [2] and DS "D" [3]. Runs of "O" words are stored under the key "O" too.
        /// </summary>
        private (Dictionary<string, List<string>> nerDict, Dictionary<string, List<List<int>>> nerWithIdx) GroupNers(
            List<string> inputWords, List<string> preds)
        {
            var nerDict = new Dictionary<string, List<string>>();
            var nerWithIdx = new Dictionary<string, List<List<int>>>();

            string lastTag = "";
            var currentEnt = new List<string>();
            var currentEntIdx = new List<int>();

            for (int i = 0; i < inputWords.Count; i++)
            {
                string word = inputWords[i];
                string label = preds[i];

                // Every label other than "O" must carry a two-character prefix, because the tag is
                // taken from position 2 on.
                string tag = label == "O" ? label : label.Substring(2);

                if (tag != lastTag || label.StartsWith("B-"))
                {
                    if (currentEnt.Count > 0)
                    {
                        string entText = string.Join(" ", currentEnt);

                        if (!nerDict.ContainsKey(lastTag))
                            nerDict[lastTag] = new List<string>();
                        if (!nerWithIdx.ContainsKey(lastTag))
                            nerWithIdx[lastTag] = new List<List<int>>();

                        nerDict[lastTag].Add(entText);
                        // A copy is stored because currentEntIdx is cleared and reused for the
                        // next entity.
                        nerWithIdx[lastTag].Add(new List<int>(currentEntIdx));
                    }

                    lastTag = tag;
                    currentEnt.Clear();
                    currentEntIdx.Clear();
                }

                currentEnt.Add(word);
                currentEntIdx.Add(i);
            }

            // Flushes the run still open when the loop ends, which the loop itself never stores.
            if (currentEnt.Count > 0)
            {
                string entText = string.Join(" ", currentEnt);

                if (!nerDict.ContainsKey(lastTag))
                    nerDict[lastTag] = new List<string>();
                if (!nerWithIdx.ContainsKey(lastTag))
                    nerWithIdx[lastTag] = new List<List<int>>();

                nerDict[lastTag].Add(entText);
                nerWithIdx[lastTag].Add(new List<int>(currentEntIdx));
            }

            return (nerDict, nerWithIdx);
        }

        /// <summary>
        /// Looks for candidates that start after the anchor's last word, at distance (candidate
        /// start − anchor end). The nearest one wins if its distance is strictly below the
        /// threshold, and ties go to the earlier entity. A miss reports distThresh + 1, so it ranks
        /// worse than any hit when both directions are compared. With the default threshold 0,
        /// nothing can match.
        /// </summary>
        public static (string ent, int minDist) FindNearestEntForward(
            string entTag,
            List<int> parentIdx,
            Dictionary<string, List<string>> nerDict,
            Dictionary<string, List<List<int>>> nerWithIdx,
            int distThresh = 0)
        {
            if (!nerWithIdx.ContainsKey(entTag))
                return ("Не найдено", distThresh + 1);

            // For example, an anchor at [4, 5] with candidates starting at 7 and 12 gives
            // distances [2, 7]; with a threshold of 10, the first one is returned.
            var candIdxs = nerWithIdx[entTag]
                .Where(cand => cand[0] > parentIdx[^1])
                .Select(cand => cand[0] - parentIdx[^1])
                .ToList();

            // Filtered with the same condition so that candEnts stays index-aligned with candIdxs.
            var candEnts = nerDict[entTag]
                .Where((_, i) => nerWithIdx[entTag][i][0] > parentIdx[^1])
                .ToList();

            if (candIdxs.Count > 0)
            {
                int minDist = candIdxs.Min();
                if (minDist < distThresh)
                    return (candEnts[candIdxs.IndexOf(minDist)], minDist);
                return ("Не найдено", distThresh + 1);
            }

            return ("Не найдено", distThresh + 1);
        }

        /// <summary>
        /// Mirror of the forward search: candidates must end before the anchor's first word, at
        /// distance (anchor start − candidate end), and the same threshold and miss rules apply.
        /// </summary>
        public static (string ent, int minDist) FindNearestEntBackward(
            string entTag,
            List<int> parentIdx,
            Dictionary<string, List<string>> nerDict,
            Dictionary<string, List<List<int>>> nerWithIdx,
            int distThresh = 0)
        {
            if (!nerWithIdx.ContainsKey(entTag))
                return ("Не найдено", distThresh + 1);

            var candIdxs = nerWithIdx[entTag]
                .Where(cand => cand[^1] < parentIdx[0])
                .Select(cand => parentIdx[0] - cand[^1])
                .ToList();

            var candEnts = nerDict[entTag]
                .Where((_, i) => nerWithIdx[entTag][i][^1] < parentIdx[0])
                .ToList();

            if (candIdxs.Count > 0)
            {
                int minDist = candIdxs.Min();
                if (minDist < distThresh)
                    return (candEnts[candIdxs.IndexOf(minDist)], minDist);
                return ("Не найдено", distThresh + 1);
            }

            return ("Не найдено", distThresh + 1);
        }

        public static string FindNearestEntity(
            string entTag,
            List<int> parentIdx,
            Dictionary<string, List<string>> nerDict,
            Dictionary<string, List<List<int>>> nerWithIdx,
            int distThresh = 0,
            string direction = "both")
        {
            switch (direction)
            {
                case "both":
                {
                    var (bck,bckDist) = FindNearestEntBackward(entTag, parentIdx, nerDict, nerWithIdx, distThresh);
                    var (fwd,fwdDist) = FindNearestEntForward(entTag, parentIdx, nerDict, nerWithIdx, distThresh);
                    // The backward hit wins only when it is strictly closer. Equal distances,
                    // including two misses, return the forward result, which is "Не найдено" when
                    // nothing was found.
                    return bckDist < fwdDist ? bck : fwd;
                }

                case "forward":
                    return FindNearestEntForward(entTag, parentIdx, nerDict, nerWithIdx, distThresh).ent;

                case "backward":
                    return FindNearestEntBackward(entTag, parentIdx, nerDict, nerWithIdx, distThresh).ent;

                default:
                    throw new ArgumentException(
                        $"Incorrect direction: {direction}, please use 'both', 'forward' or 'backward'");
            }
        }
    }
}
