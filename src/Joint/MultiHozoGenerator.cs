/*
 * Applies many joints at once to parts keyed by index. Every payload's fingers are gathered under
 * its osu index and its holes under its mesu index. Then each part gets one boolean union with all
 * of its fingers, followed by one boolean difference with all of its holes. A part that is osu in
 * one joint and mesu in another gets both, with the additions first.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using AlvoZo.Classes.Hozo;

namespace AlvoZo.Joint
{
    public class MultiHozoGenerator
    {
        private readonly HozoFingerBuilder _fingerBuilder;
        private readonly HozoHoleBuilder _holeBuilder;

        public MultiHozoGenerator()
        {
            _fingerBuilder = new HozoFingerBuilder();
            _holeBuilder = new HozoHoleBuilder();
        }

        public Dictionary<int, Brep> GenerateHozo(HozoPayloadCollection payloads)
        {
            // The keys are the osu and mesu indices that appear in the payloads, and only those
            // parts are returned.
            var currentBreps = GatherBreps(payloads);

            // 各ブレプに対する加算/減算用のコレクションを用意
            var additionsMap = new Dictionary<int, List<Brep>>();
            var subtractionsMap = new Dictionary<int, List<Brep>>();

            foreach (var item in payloads)
            {
                HozoPayload payload = item.Payload;
                int osuIndex = item.Identity.OsuIndex;
                int mesuIndex = item.Identity.MesuIndex;

                // 今回のPayloadから生成したフィンガー（オス部品側の加算用）と穴（メス部品側の減算用）
                List<Brep> fingers = _fingerBuilder.BuildFingers(payload);
                List<Brep> holes = _holeBuilder.BuildHoles(payload);

                // Lists are created on first use, so payloads sharing an index add their boxes to
                // one list.
                if (!additionsMap.ContainsKey(osuIndex))
                {
                    additionsMap[osuIndex] = new List<Brep>();
                }
                if (!subtractionsMap.ContainsKey(mesuIndex))
                {
                    subtractionsMap[mesuIndex] = new List<Brep>();
                }

                // 同じブレプNoに対してはコレクションに追加していく
                additionsMap[osuIndex].AddRange(fingers);
                subtractionsMap[mesuIndex].AddRange(holes);
            }

            // すべてのPayloadを処理し終えてから、各ブレプにまとめて加算、減算をかける
            foreach (var kvp in currentBreps.ToList())
            {
                var index = kvp.Key;
                var brep = kvp.Value;

                // 加算（オス側）
                if (additionsMap.ContainsKey(index))
                {
                    var fingers = additionsMap[index];
                    var osuUnion = Brep.CreateBooleanUnion(new[] { brep }.Concat(fingers).ToArray(), 0.01);
                    // If a boolean operation fails or comes back empty, the part keeps its
                    // previous geometry instead of throwing.
                    if (osuUnion != null && osuUnion.Length > 0)
                    {
                        brep = osuUnion[0];
                        brep.MergeCoplanarFaces(0.01);
                    }
                }

                // 減算（メス側）
                if (subtractionsMap.ContainsKey(index))
                {
                    var holes = subtractionsMap[index];
                    // The difference runs on the union result, so holes can also cut fingers just
                    // added to the same part.
                    var mesuResult = Brep.CreateBooleanDifference(new[] { brep }, holes.ToArray(), 0.001);
                    if (mesuResult != null && mesuResult.Length > 0)
                    {
                        brep = mesuResult[0];
                        brep.MergeCoplanarFaces(0.01);
                    }
                }

                // 最終結果を反映
                currentBreps[index] = brep;
            }



            return currentBreps;
        }

        /// <summary>
        /// When an index appears in several payloads, the first one wins; for example, if part 2 is
        /// mesu in the first payload and osu in a later one, it starts from the first payload's
        /// mesu.
        /// </summary>
        private Dictionary<int, Brep> GatherBreps(HozoPayloadCollection payloads)
        {
            var breps = new Dictionary<int, Brep>();
            foreach (var p in payloads)
            {
                var identity = p.Identity;
                var payload = p.Payload;
                int osuIndex = identity.OsuIndex;
                int mesuIndex = identity.MesuIndex;
                if (!breps.ContainsKey(osuIndex))
                {
                    breps[osuIndex] = payload.osu;
                }
                if (!breps.ContainsKey(mesuIndex))
                {
                    breps[mesuIndex] = payload.mesu;
                }
            }

            return breps;
        }
    }
}
