using System;
using System.Collections.Generic;
using Rhino.Geometry;
using AlvoZo.Classes.Hozo; // Payload namespaceを参照

namespace AlvoZo.Joint
{
    public class HozoGenerator
    {
        private readonly HozoFingerBuilder _fingerBuilder;
        private readonly HozoHoleBuilder _holeBuilder;

        public HozoGenerator()
        {
            _fingerBuilder = new HozoFingerBuilder();
            _holeBuilder = new HozoHoleBuilder();
        }

        /// <summary>
        /// Cuts osu and mesu, or the payload's own parts when they are not given. Returns null when
        /// either boolean fails. The difference uses a tighter tolerance (0.001) than the union (0.01).
        /// </summary>
        public Tuple<Brep, Brep> GenerateHozo(HozoPayload payload, Brep osu = null, Brep mesu = null)
        {
            var fingers = _fingerBuilder.BuildFingers(payload);
            var holes = _holeBuilder.BuildHoles(payload);

            var combinedBreps = new List<Brep> {osu ?? payload.osu};
            combinedBreps.AddRange(fingers);
            var osuUnion = Brep.CreateBooleanUnion(combinedBreps.ToArray(), 0.01);
            if (osuUnion == null || osuUnion.Length == 0) return null;
            osuUnion[0].MergeCoplanarFaces(payload.tolerance);

            var mesuResult = Brep.CreateBooleanDifference(new[] { mesu ?? payload.mesu }, holes.ToArray(), 0.001);
            if (mesuResult == null || mesuResult.Length == 0) return null;
            mesuResult[0].MergeCoplanarFaces(payload.tolerance);

            return new Tuple<Brep, Brep>(osuUnion[0], mesuResult[0]);
        }
    }
}
