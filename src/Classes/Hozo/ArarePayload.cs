/*
 * Supplies a finger-joint payload that starts from the maximum finger counts and sizes fingers so
 * that each osu width holds 2n+1 equal fingers plus 4n mill allowances.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;

namespace AlvoZo.Classes.Hozo
{
    public class ArarePayload : FingerPayloadBase
    {

        // コンストラクタ
        public ArarePayload(
            Brep osu, Brep mesu,
            double offset, double mill, double modelAbsoluteTolerance
            )
            : base(osu, mesu, offset, mill, modelAbsoluteTolerance)
        { }

        protected override List<int> GetDefaultFingerCounts() => _maxFingerNumList;

        protected override List<double> CulcFingerWidthList()
        {
            List<double> result = new List<double>();
            for (int i = 0; i < osuWidthList.Count; i++)
            {
                // Example: width 100, n 2, mill 3 gives (100 − 24) / 5 = 15.2.
                result.Add((osuWidthList[i] - 4 * fingerNumList[i] * mill) / (2 * fingerNumList[i] + 1));
            }

            return result;
        }


    }
}
