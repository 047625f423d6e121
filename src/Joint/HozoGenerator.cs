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
        /// The union and the difference are both read at index 0, so an empty boolean result would
        /// throw here. The difference uses a tighter tolerance (0.001) than the union (0.01).
        /// </summary>
        public Tuple<Brep, Brep> GenerateHozo(HozoPayload payload)
        {
            var fingers = _fingerBuilder.BuildFingers(payload);
            var holes = _holeBuilder.BuildHoles(payload);

            var combinedBreps = new List<Brep> {payload.osu};
            combinedBreps.AddRange(fingers);
            var osuUnion = Brep.CreateBooleanUnion(combinedBreps.ToArray(), 0.01);
            osuUnion[0].MergeCoplanarFaces(payload.tolerance);

            var mesuResult = Brep.CreateBooleanDifference(new[] { payload.mesu }, holes.ToArray(), 0.001);
            mesuResult[0].MergeCoplanarFaces(payload.tolerance);

            return new Tuple<Brep, Brep>(osuUnion[0], mesuResult[0]);
        }
    }
}
